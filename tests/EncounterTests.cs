/*
 * Tests start a run, place encounters by name, pick dialog choices and then check the shown UI,
 * the party and the saved files. Encounters written as OPML text are put in the user's stories
 * folder, and a restart makes the game read them next to its own encounter files. Most tests end
 * by waiting for the save, so one run's save is complete before the next test starts. Some tests
 * call EncounterManager and the companion panel or shop directly, without clicking through a
 * dialog.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Encounters and dialog: the encounter files a run starts with, reading a dialog (also where its map
/// is missing) and choosing, the rewards, hiring a companion, the smith and the shop, and Continue back into a dialog. An encounter
/// is reached as an island's quest the ship sails into.
/// </summary>
public class EncounterTests : RunTest
{
    /// <summary>
    /// Builds an OPML file with one Encounter outline named name. It opens with a single Shore text
    /// whose children are the given choice outlines, and its head gives Tester as the author. Tests
    /// change it further with string Replace on these exact pieces of text.
    /// </summary>
    static string Story(string name, string choice)
    {
        return "<?xml version=\"1.0\" encoding=\"utf-16\"?><opml version=\"1.0\"><head><title>Story Builder</title><author>Tester</author></head><body>"
            + "<outline text=\"" + name + "\" Category=\"Encounter\"><outline text=\"A lonely keeper waves from the rocks.\" Setting=\"Shore\">"
            + choice + "</outline></outline></body></opml>";
    }

    /// <summary>
    /// A choice that ends the dialog and returns to the map.
    /// </summary>
    const string Sail = "<outline text=\"Set sail\" ChoiceType=\"Sail\"/>";

    /// <summary>
    /// The first start makes the user stories folder in Documents; the next start reads the files put
    /// there, and its run goes on from the portal once the saved run's three seconds of loading are over.
    /// </summary>
    void NewRunWithStories(Dictionary<string, string> files)
    {
        Run("scene 04Game");
        // Single fails unless exactly one folder exists under Documents; that folder is the
        // stories folder the first start made.
        var stories = Directory.GetDirectories(Path.Combine(Folder, "Documents")).Single();
        foreach (var file in files)
            File.WriteAllText(Path.Combine(stories, file.Key), file.Value);
        // The save has to finish before Restart, or the next start would not find the run to go on
        // from.
        WaitForSave();
        Restart();
        NewRun();
        Run("wait 3");
    }

    [Fact]
    public void EncounterFilesLoadWithTheGameAndABrokenUserStoryIsLeftOut()
    {
        NewRunWithStories(new Dictionary<string, string> { { "Keeper.xml", Story("Lighthouse Keeper", Sail) },
            { "Broken.opml", Story("Broken Bridge", "<outline text=\"Cross it\" ChoiceType=\"Dialogue\"/>") } });

        // The keys are file names without extension, and Broken is among them, so a file is kept
        // in FileSystem even when its encounter is left out.
        Assert.Equal(new[] { "Broken", "Keeper" }, SingletonWithFullInspector<EncounterDatabase>.Instance.FileSystem.Keys.OrderBy(x => x));
        var names = EncounterDatabase.AllEncounters.Select(x => x.EncounterName).ToList();
        Assert.Contains("Lighthouse Keeper", names);
        Assert.DoesNotContain("Broken Bridge", names);
        // The game's own encounters still load beside the user's.
        Assert.Contains("Through the Portal", names);
        Assert.Contains("Old Workshop", EncounterDatabase.UnlockData[EncounterCategory.Encounter].Select(x => x.EncounterName));
        Land("Lighthouse Keeper");
        // The author from the file's head is shown as "by Tester".
        Assert.Contains("Author/Label: \"by Tester\"", Shown());
        WaitForSave();
    }

    [Fact]
    public void ADialogWhoseMapIsMissingShowsWithoutTheLoadingClouds()
    {
        NewRun();
        // Renaming the Shore background leaves the Quiet Shore dialog without a map it can find.
        SingletonWithFullInspector<BackgroundManager>.Instance.BackgroundList.Single(x => x.IslandSetting == IslandSettings.Shore).Name = "Lighthouse";
        Land("Quiet Shore");
        Assert.Contains("Story: \"Gulls circle over an empty beach.\"", Shown());
        Assert.False(Singleton<LoadingCloudHandle>.Instance.Clouds.activeSelf);
        WaitForSave();
    }

    [Fact]
    public void UserStoriesThatAreNoStoryFilesOrHoldFaultyEntriesAreLeftOutAndTheGamesOwnStillLoad()
    {
        NewRunWithStories(new Dictionary<string, string>
        {
            // Well-formed, but without the opml root or without its head.
            { "Notes.xml", "<notes><note>Buy rope</note></notes>" },
            { "Headless.xml", Story("Headless Cove", Sail).Replace("<head><title>Story Builder</title><author>Tester</author></head>", "") },
            // A reputation reward without its size: the reading logs it.
            { "Friendly.xml", Story("Friendly Cove", "<outline text=\"Wave back\" ChoiceType=\"Dialogue\"><outline text=\"The keeper smiles.\" Reward=\"Reputation_Elf\">" + Sail + "</outline></outline>") },
            // Entries the check reports, so that their file stays out of the game.
            { "Counting.xml", Story("Counting Cove", Sail).Replace("Category=", "Requirement=\"count_3\" Category=") },
            { "Gulls.xml", Story("Gull Cove", Sail).Replace("Category=", "Requirement=\"atleast_2\" Category=") },
            { "Elves.xml", Story("Elf Cove", Sail).Replace("Category=", "Requirement=\"rep_Elf\" Category=") },
            { "Shipless.xml", Story("Shipless Cove", Sail).Replace("Setting=", "Reward=\"QuestbyShip_Elf&#xA;QuestToShip:Elf\" Setting=") },
            // An encounter with no category beside a sound one.
            { "Uncharted.xml", Story("Charted Cove", Sail).Replace("</body>", "<outline text=\"Uncharted Cove\"><outline text=\"Fog.\" Setting=\"Shore\">" + Sail + "</outline></outline></body>") },
        });

        var names = EncounterDatabase.AllEncounters.Select(x => x.EncounterName).ToList();
        Assert.Contains("Through the Portal", names);
        Assert.Contains("Old Workshop", EncounterDatabase.UnlockData[EncounterCategory.Encounter].Select(x => x.EncounterName));
        // Every Cove file except Friendly is left out. Charted Cove is also missing, because the
        // whole file with the uncategorised encounter is dropped.
        Assert.DoesNotContain(names, x => x.EndsWith("Cove") && x != "Friendly Cove");
        // Given in the game, the reward without its size is the small one.
        Land("Friendly Cove");
        Choose("Wave back");
        // The reputation reward with no size gives +1.
        Assert.Contains("RewardBox(Clone): \"Elf Reputation +1\" [Gain]", Shown());
        Saved();
    }

    [Fact]
    public void ADialogFillsInItsTextGivesEachHeroHisChoicesAndGoesOnUntilTheShipSails()
    {
        Land("Fishing Village");
        var shown = Shown();
        // The text is filled in with the party's classes and a count, and each hero's choices
        // carry his skill tag and class.
        Assert.Contains("Story: \"Fighter and Cleric walk into a fishing village. Children run to meet you. The nets hold 2 baskets of fish.\"", shown);
        Assert.Contains("\"[Strength] Haul in the big net\" (Fighter)", shown);
        Assert.Contains("\"[Prayer] Bless the boats\" (Cleric)", shown);
        // Nobody in the party can light the beacon.
        Assert.DoesNotContain("beacon", shown);

        Choose("Ask about the sea");
        shown = Shown();
        // The answer replaces the village text, and the quest is added as a reward.
        Assert.Contains("Story: \"An old fisher points north: storms gather over the temple the sea swallowed. \"Fair winds,\" the fisher says.\"", shown);
        Assert.Contains("\"Sunken Temple quest added!\" [Quest]", shown);
        Assert.Contains("\"[Strength] Haul in the big net\" (Fighter)", shown);
        // A choice already taken is not offered again, while the other heroes' choices stay.
        Assert.DoesNotContain("Ask about the sea", shown);

        Choose("Set sail");
        Assert.Equal(UIManager.GameState.Map, UIManager.CurrentState);
        Saved();
    }

    [Fact]
    public void RewardsAreGivenAndEachShowsInItsBox()
    {
        Land("Sunken Temple");
        Choose("Pray at the altar");
        var shown = Shown();
        Assert.Contains("RewardBox(Clone): \"+20 Frag\" [Gain]", shown);
        Assert.Contains("RewardBox(Clone): \"Elf Reputation +3\" [Gain]", shown);
        Assert.Contains("RewardBox(Clone): \"Fighter gained Tidebound\\n\\nThe sea remembers a prayer.\" [Unlock]", shown);
        Assert.Contains("RewardBox(Clone): \"Lost Cargo quest added!\" [Quest]", shown);
        // The prayer sets a variable, which an external reward answers with Dust.
        Assert.Contains("RewardBox(Clone): \"+1 Dust\" [Gain]", shown);
        // The +20 Frag on top of the 10 the party holds gives 30.
        Assert.Equal(new[] { 30, 4 }, new[] { Party.Frag, Party.Dust });
        Assert.Equal(3, Party.AllienceChart[Race.Elf]);
        // The prayer's variable is set once.
        Assert.Equal(1, SaveGameManager.GetVariableCount("TemplePrayer"));
        Assert.Contains(Party.Player2.CharacterUpgrades, x => x.Name == "Tidebound");
        // The quest reward places Lost Cargo on exactly one island.
        Assert.Single(Map.IslandList, x => x.PreSetEncounter != null && x.PreSetEncounter.EncounterName == "Lost Cargo");

        // An unlock is kept for every later run.
        Choose("Set sail");
        Land("Old Workshop");
        Choose("Take the plans");
        Assert.Contains("RewardBox(Clone): \"New weapon: Axe\" [Unlock]", Shown());
        Assert.True(SaveGameManager.HasEncounterVariable("Unlock_Axe"));
        // The unlock is found by HasEncounterVariable but is not in the run's EncounterVariables,
        // so it outlives the run.
        Assert.False(SaveGameManager.EncounterVariables.ContainsKey("Unlock_Axe"));
        WaitForSave();
    }

    [Fact]
    public void AHiredCompanionWaitsOnAnIslandJoinsAndCanBeLeftBehind()
    {
        // The temple's reputation opens a companion slot.
        Land("Sunken Temple");
        Choose("Pray at the altar");
        Choose("Set sail");
        Land("Adventure Ship");
        Choose("Ask who is looking for work");
        var shown = Shown();
        // The first tile is chosen when the panel opens.
        Assert.Contains("Grid/0: [Chosen] [button]", shown);
        Assert.Contains("Grid/2/Icon: [Pyromancer]", shown);
        // Choosing the third tile, the Pyromancer, puts his quest on the map; the wait lets the
        // reward show.
        Run("click Grid/2", "click Choose", "wait 3");
        // Single also proves that one island, and only one, holds the companion's quest.
        var island = Map.IslandList.Single(x => x.PreSetEncounter != null && x.PreSetEncounter.EncounterName == "FindingPyromancer");
        Assert.Contains("\"Finding Pyromancer quest added!\" [Quest]", Shown());

        Choose("Set sail");
        SailTo(island);
        Choose("Welcome aboard");
        Assert.Contains("\"Pyromancer has joined your party!\" [Gain]", Shown());
        Assert.Equal(AnimatedClassType.Pyromancer, Party.Companions.Single().Stats.charClassNew);
        Assert.True(SaveGameManager.HasEncounterVariable("Companion_Pyromancer"));

        Choose("Set sail");
        Land("Sunken Temple");
        Choose("Leave a companion to guard the temple");
        Assert.Contains("\"Pyromancer has left your party!\" [Loss]", Shown());
        Assert.Empty(Party.Companions);
        // After he leaves, only the two starting heroes remain.
        Assert.Equal(2, PartyManager.AllParty.Count);
        WaitForSave();
    }

    [Fact]
    public void ChooseWithNoCompanionOpenClosesThePanelWithoutAQuest()
    {
        NewRun();
        foreach (var name in new[] { "Hunter", "Justicar", "Pyromancer", "RiftStalker" })
            SaveGameManager.RemoveEncounterVariable("Unlock_" + name);
        var select = Singleton<UIManager>.Instance.CompanionSelect;
        var closed = 0;
        select.SelectCompanion(() => closed++);
        Run("frames 1", "click Choose");
        // Choose still calls the callback once and hides the panel.
        Assert.Equal(1, closed);
        Assert.False(select.gameObject.activeSelf);

        // The one open companion is picked; once his quest is on the map he is found, and none is
        // open the next time.
        SaveGameManager.SetEncounterVariable("Unlock_Pyromancer", true);
        select.SelectCompanion(() => closed++);
        Run("click Choose");
        select.SelectCompanion(() => closed++);
        Run("click Choose");
        // Each of the three Choose clicks calls the callback once: 1 + 2 = 3. Only the first pick
        // after the unlock gives a quest, so one island holds it.
        Assert.Equal(3, closed);
        Assert.Single(Map.IslandList, x => x.PreSetEncounter != null && x.PreSetEncounter.EncounterName == "FindingPyromancer");
        Saved();
    }

    [Fact]
    public void TheSmithSellsAHiltAndRollsAnEnchantmentForFragments()
    {
        Land("Market Day");
        Party.Frag = 50;
        Choose("Visit the smith");
        // The hilt the weapon has is not bought again.
        Run("click Hilt1", "click Hilt1", "click Roll", "click Accept");
        var shown = Shown();
        Assert.Contains("Hilt1/Current/Label: \"On the weapon\"", shown);
        Assert.Contains("Head1/Buy/Price: \"10\"", shown);
        // The hilt and the roll cost 14 together: 50 - 14 = 36.
        Assert.Equal(36, Party.Frag);
        var upgrades = Party.Player1.CurrentWeapon.CurrentActiveUpgrades;
        Assert.Equal("Wrapped Grip", upgrades[0].Name);
        Assert.Contains(upgrades[1].Type, new[] { "Enchantment", "Gem", "Rune" });
        // The base of 35 health rises by 4 only when the roll gave Ruby.
        Assert.Equal(35 + (upgrades[1].Name == "Ruby" ? 4 : 0), Party.Player1.MaxHealth);

        Run("click UpgradeMaster/Close", "wait 2");
        Assert.Contains("Story: \"The smith goes back to his forge.\"", Shown());
        WaitForSave();
        // Upgrades are saved as class, type and index joined by underscores, in the order they
        // were added.
        Assert.Equal(new[] { "Fighter_Hilt_1", "Fighter_" + upgrades[1].Type + "_" + upgrades[1].Index }, Read("Save1.savj")["CharUpgrades"].ToObject<string[]>());
    }

    [Fact]
    public void TheShopsSellTheirUpgradesForTheFirstHerosWeapon()
    {
        Land("Market Day");
        Party.Frag = 25;
        Choose("Visit the enchanter");
        var shown = Shown();
        Assert.Contains("Trade/Header: \"Enchanter\"", shown);
        Assert.Contains("Trade/Option2/Text: \"[b]Frost[/b]\\n+2 defence.\"", shown);
        Run("click Option2", "wait 3");
        shown = Shown();
        Assert.Contains("Story: \"She wraps up the charms she did not sell.\"", shown);
        Assert.Contains("RewardBox(Clone): \"-10 Frag\" [Loss]", shown);
        // Frost costs 10: 25 - 10 = 15.
        Assert.Equal(15, Party.Frag);
        Assert.Equal("Frost", Party.Player1.CurrentWeapon.CurrentActiveUpgrades.Single().Name);
        // The enchantment the weapon has comes first and is not sold again.
        Choose("Visit the enchanter");
        Run("click Option1");
        // Option1 is the enchantment the weapon already has, so clicking it costs nothing.
        Assert.Equal(15, Party.Frag);

        // The jewelcrafter sells gems and the runeforger runes, each under its own type.
        Party.Frag = 20;
        var shop = Singleton<UIManager>.Instance.Trade;
        // SetUpShop is called directly with the upgrade type, which picks the shop's header and
        // stock.
        shop.SetUpShop("Gem", null);
        shown = Shown();
        Assert.Contains("Trade/Header: \"Jewelcrafter\"", shown);
        Assert.Contains("Trade/Option1/Text: \"[b]Ruby[/b]\\n+4 health.\"", shown);
        Run("click Option1");
        shop.SetUpShop("Rune", null);
        shown = Shown();
        Assert.Contains("Trade/Header: \"Runeforger\"", shown);
        Assert.Contains("Trade/Option1/Text: \"[b]Swift Rune[/b]\\n+1 speed.\"", shown);
        Run("click Option1");
        // Gems and runes are added after the enchantment, each under its own type.
        Assert.Equal(new[] { "Frost", "Ruby", "Swift Rune" }, Party.Player1.CurrentWeapon.CurrentActiveUpgrades.Select(x => x.Name));
        WaitForSave();
        // The saved keys show that Frost is the second enchantment in the enchanter's stock.
        Assert.Equal(new[] { "Fighter_Enchantment_2", "Fighter_Gem_1", "Fighter_Rune_1" }, Read("Save1.savj")["CharUpgrades"].ToObject<string[]>());
    }

    [Fact]
    public void ContinueBringsBackThePartyTheEncounterAndTheDialogItWasIn()
    {
        NewRun();
        // Lowered health is set before the save, so the test can show it is restored and not
        // reset.
        Party.Player1.CurrentHealth = 20;
        Land("Fishing Village");
        Choose("Ask about the sea");
        WaitForSave();
        Restart();
        // Continue from the main menu; four seconds let the saved run load back into the dialog.
        Run("scene 01MainMenu", "click Continue", "wait 4");

        Assert.Equal(UIManager.GameState.Dialog, UIManager.CurrentState);
        Assert.Equal("Fishing Village", Singleton<EncounterManager>.Instance.CurrentEncounter.EncounterName);
        var shown = Shown();
        Assert.Contains("Story: \"An old fisher points north: storms gather over the temple", shown);
        Assert.Contains("\"[Prayer] Bless the boats\" (Cleric)", shown);
        // The heroes come back in their saved order.
        Assert.Equal(new[] { "Fighter", "Cleric" }, PartyManager.AllParty.Select(x => x.name));
        Assert.Equal(20, Party.Player1.CurrentHealth);
        WaitForSave();
    }

    [Fact]
    public void RequirementGroupsNeedOneOfTheirsAndARewardGroupGivesOne()
    {
        Land("Fishing Village");
        // The parenthesised group is met by the Cleric alone, even though there is no Wizard, and
        // r_Frag_S is met as well.
        Assert.True(EncounterManager.CheckRequirements(new[] { "(c_Wizard", "c_Cleric)", "r_Frag_S" }));
        // The group fails because the party has neither a Wizard nor a Rogue.
        Assert.False(EncounterManager.CheckRequirements(new[] { "(c_Wizard", "c_Rogue)" }));
        // A negated class fails while that class is in the party.
        Assert.False(EncounterManager.CheckRequirements(new[] { "no_c_Fighter" }));
        // The party's 10 fragments do not meet r_Frag_L.
        Assert.False(EncounterManager.CheckRequirements(new[] { "r_Frag_L" }));
        Singleton<EncounterManager>.Instance.GetAndGiveReward(new[] { "(Dust_S", "Food_S)" });
        // The group gives only one of Dust_S or Food_S, and either way Dust plus Food comes to 8.
        Assert.Equal(8, Party.Dust + Party.Food);
        WaitForSave();
    }

    [Fact]
    public void QuestSelectionSkipsTheIslandsRequirementsButKeepsANegatedClass()
    {
        Land("Fishing Village");
        // With the second argument true, the map and homeland requirements are skipped and count
        // as met.
        Assert.True(EncounterManager.CheckRequirements(new[] { "no_m_SwampIsland", "homeland" }, true));
        // A negated class is still checked during quest selection.
        Assert.False(EncounterManager.CheckRequirements(new[] { "no_c_Fighter" }, true));
        WaitForSave();
    }

    [Fact]
    public void AWayThatEndsInATollTheHeroesCannotPayIsHiddenAndASpeakerWithNoWordsStands()
    {
        // The outlaw's words were left empty, so the dialog's text ends in the speech marker.
        NewRunWithStories(new Dictionary<string, string> { { "Toll.xml", Story("Toll Bridge",
            "<outline text=\"Cross the bridge\" ChoiceType=\"Dialogue\" Bubble=\"Talk\"><outline text=\"The outlaw holds out his hand.\">"
            + "<outline text=\"Pay the toll\" ChoiceType=\"Dialogue\" Bubble=\"Trade\" Reward=\"Pay_Frag_L\"><outline text=\"He steps aside.\">" + Sail
            + "</outline></outline></outline></outline>" + Sail).Replace("rocks.\" Setting=\"Shore\"", "rocks.&#xA;{...}\" Setting=\"Camp\" Inhabitant=\"Outlaw\"") } });
        Land("Toll Bridge");
        var shown = Shown();
        // The shown text stops before the empty speech line.
        Assert.Contains("Story: \"A lonely keeper waves from the rocks.\"", shown);
        // The Outlaw inhabitant gives exactly one enemy.
        Assert.Single(SingletonWithFullInspector<BattleSetter>.Instance.Enemies);
        // The toll is 20 fragments; the heroes hold 10.
        Assert.DoesNotContain("Cross the bridge", shown);
        Assert.Contains("\"Set sail\"", shown);
        WaitForSave();
    }

    [Fact]
    public void TheHeroPickedToRingTheBellIsTheOneProtected()
    {
        Land("Sunken Temple");
        Choose("Ring the bell");
        // The Cleric is offered as the second pick.
        Assert.Contains("Choices/Choice2: [Cleric] (Cleric)", Shown());
        Run("click Choice2/Frame/Icon", "wait 3");
        Assert.Same(Party.Player2, Singleton<EncounterManager>.Instance.CharPickedByDialog);
        // Only the picked hero is protected.
        Assert.Equal(new[] { Party.Player2 }, Party.HasProtection.Keys);
        WaitForSave();
    }
}
