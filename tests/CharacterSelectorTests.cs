/*
 * Tests drive the character selection scene with scripted clicks and typed text, then read back
 * both the panels and the Player1.savj save file. The save file is the link between steps: picks
 * written in one visit are expected to return on the next visit, to fall back to defaults when
 * they no longer exist, and to turn into heroes once Start loads the game. The test for an
 * unverified copy seeds that file with earlier play time before the scene opens.
 */
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class CharacterSelectorTests : SceneTest
{
    public CharacterSelectorTests()
    {
        // The game keeps it in a static; a new test starts as a new run of the program would.
        CharacterClassSelectionController.AllOpen = false;
    }

    static string PlayerFile
    {
        // The save sits in a Saves folder under the game's data path, so each test sees what the
        // scene wrote there.
        get { return Path.Combine(Application.dataPath, "Saves", "Player1.savj"); }
    }

    static CharacterSelectionPanelController Panel(int player)
    {
        // The panels are found by the object names Player1 and Player2, so player must be 1 or 2.
        return GameObject.Find("Player" + player).GetComponent<CharacterSelectionPanelController>();
    }

    static JObject PlayerSave()
    {
        return JObject.Parse(File.ReadAllText(PlayerFile));
    }

    static void Shows(string output, params string[] lines)
    {
        // Each line only has to appear somewhere in the output; their order is not checked.
        foreach (var line in lines)
            Assert.Contains(line, output);
    }

    /// <summary>Player1.savj as an earlier run left it.</summary>
    static void SavedBefore(JObject prefs)
    {
        // File.WriteAllText throws if the folder does not exist yet, so the folder is made first.
        Directory.CreateDirectory(Path.GetDirectoryName(PlayerFile));
        File.WriteAllText(PlayerFile, prefs.ToString());
    }

    [Fact]
    public void PicksStayLockedUntilUnlockedAndAreKeptForTheNextVisit()
    {
        // Cleric is player 2's, Wizard is locked.
        Run("scene 02CharacterSelector",
            "click Player1/Class", "click Player1/Menu/Item3", "click Player1/Menu/Item5", "click Player1/BackCatch");
        // Item3 belongs to player 2 and Item5 is still locked, so both clicks leave Player1 on his
        // default Fighter.
        Assert.Equal(AnimatedClassType.Fighter, Panel(1).CurrentCharacter.charClassNew);

        // As an encounter's reward would.
        SaveGameManager.SetEncounterVariable("Unlock_Wizard", true);
        SaveGameManager.SetEncounterVariable("Unlock_Axe", true);
        Run("click Player1/Class", "click Player1/Menu/Item5",
            "click Player1/Trinket3", "click Player1/Menu/Item7", "click Player1/Menu/Item5", // locked, then open
            "type Player1/Name Aldo",
            "click Player2/Class", "click Player2/Menu/Item0",
            "click Player2/Weapon", "click Player2/Menu/Item1",
            "click Player2/Power1", "click Player2/Menu/Item3"); // locked
        // The name is read before Dice so that the test can show the roll changed it.
        var name = Panel(2).NameEnterLabel.value;
        Run("click Player2/Dice");
        Assert.NotEqual(name, Panel(2).NameEnterLabel.value);

        var prefs = PlayerSave();
        // The value 5 is what the Wizard picked from Menu/Item5 is saved as.
        Assert.Equal(5, (int)prefs["1chrClass"]);
        Assert.Equal(new[] { "StarChart", "RabbitFoot", "MapFragment" }, prefs["1chrTrinket"].ToObject<string[]>());
        // Player 2's pick from Item0 is saved as 0 and comes back below as Fighter.
        Assert.Equal(0, (int)prefs["2chrClass"]);
        Assert.Equal("Axe", (string)prefs["2chrWeapon"]);
        Assert.Equal("FighterMend", (string)prefs["2chrPower"][0]);

        // Going to the main menu and back makes the scene rebuild its panels from the save file.
        Run("scene 01MainMenu", "scene 02CharacterSelector", "show");
        // Only the output after the last scene load is searched, so the icons must come from the
        // reloaded save and not from the first visit.
        Shows(Output.ToString().Substring(Output.ToString().LastIndexOf("scene 02CharacterSelector")),
            "Player1/Class/Icon: [Wizard]", "Player1/Trinket3/Icon: [MapFragment]",
            "Player2/Class/Icon: [Fighter]", "Player2/Weapon/Icon: [Axe]", "Player2/Power1/Icon: [Mend]");
    }

    [Fact]
    public void TheDifficultyIsStoredWhenTheGameStarts()
    {
        Run("scene 02CharacterSelector", "click Hard", "show");
        Assert.Contains("Difficulty/Hard: [button]", Output.ToString());
        Assert.Contains("Difficulty/Normal: [button dim]", Output.ToString());
        // Clicking Hard only changes the buttons; the save gets no difficulty key until Start.
        Assert.False(PlayerSave().ContainsKey("难度"));

        Run("click Start");
        // Hard is read back as 2.
        Assert.Equal(2, SaveGameManager.GetDifficulty());
    }

    [Fact]
    public void StartResetsTheRunAndTheHeroesArriveInTheGame()
    {
        Run("scene 02CharacterSelector");
        // A seed set before Start lets the test show that Start clears the previous run's map.
        SaveGameManager.pPrefs.SetValue("MapSeed", 7);
        // Typing nothing into Player2's name empties it, and that hero then arrives as "Hero".
        Run("type Player1/Name Aldo", "type Player2/Name", "click Player1/Trinket2", "click Player1/Menu/Item7",
            "click Start", "wait 1", "frames 1", "show");
        Assert.False(SaveGameManager.pPrefs.HasKey("MapSeed"));
        Assert.Contains("scene 03LoadingScene", Output.ToString());
        // The tip in the clouds must be the English text of one of the loading tooltips rows.
        Assert.Contains(Google2u.LoadingTooltips.Instance.Rows, tip => Output.ToString().Contains("Clouds/Tip: \"" + tip._English));

        // One more second moves on from the loading scene to 04Game.
        Run("wait 1");
        Assert.Equal("04Game", Application.loadedLevelName);
        var heroes = PartyManager.AllParty;
        Assert.All(heroes, h => Assert.Same(CharacterManager.Instance.PlayerGroup.transform, h.transform.parent));
        Assert.Equal(new[] { "Aldo", "Hero" }, heroes.Select(h => h.SaveData.PlayerName));
        Assert.Equal(new[] { AnimatedClassType.Fighter, AnimatedClassType.Cleric }, heroes.Select(h => h.Stats.charClassNew));
        // The Item7 trinket picked for the second slot arrives as SaltPouch between the defaults.
        Assert.Equal(new[] { "Whetstone", "SaltPouch", "CopperRing" }, heroes[0].CharacterUpgrades.Select(u => u.ID));
        Assert.Equal(new[] { "MaceStrike", "MaceHeavyBlow", "MaceSweep" }, heroes[1].Stats.AttackPowers.Select(p => p.ID));
        Assert.Equal(3, heroes[1].Stats.MiscPowers.Length);
        // The untouched Cleric arrives with his default mace powers, three misc powers and 26
        // health.
        Assert.Equal(26, heroes[1].CurrentHealth);
    }

    [Fact]
    public void AfterHalfAnHourOfPlayAnUnverifiedCopyLocksThePicks()
    {
        // 1790 seconds is 10 seconds short of half an hour, so the first visit must still allow
        // picks.
        SavedBefore(new JObject { { "TotalPlayTime", 60 * 30 - 10 } });
        Run("scene 02CharacterSelector", "show", "click Player1/Class");
        Assert.DoesNotContain("HackedText", Output.ToString());
        Assert.True(Panel(1).ClassSelect.gameObject.activeSelf);

        // Ten more seconds bring the total to 1800, and the next visit shows the message and keeps
        // the class menu closed.
        Run("wait 10", "scene 02CharacterSelector", "show", "click Player1/Class");
        Assert.Contains("HackedText: \"This copy could not be verified", Output.ToString());
        Assert.False(Panel(1).ClassSelect.gameObject.activeSelf);
    }

    [Fact]
    public void SavedPicksThatNoLongerExistKeepTheDefaultsAndPlayer2AvoidsPlayer1sTrinkets()
    {
        // "Gone" and "Spoon" are names no pick has, mixed with real ones to show which slots keep
        // their saved value.
        SavedBefore(new JObject
        {
            { "1chrClass", 0 }, { "1chrWeapon", "Spoon" },
            { "1chrTrinket", new JArray("Gone", "SeaShell", "Gone") },
            { "1chrPower", new JArray("FighterFireBolt", "Gone", "FighterMend") },
        });
        Run("scene 02CharacterSelector", "show");
        // The unknown weapon falls back to Sword, the unknown trinkets in slots 1 and 3 to
        // Whetstone and CopperRing, and the unknown power to Rally, while SeaShell, FireBolt and
        // Mend are kept. Player 2's trinkets avoid the ones Player1 holds.
        Shows(Output.ToString(), "Player1/Weapon/Icon: [Sword]",
            "Player1/Trinket1/Icon: [Whetstone]", "Player1/Trinket2/Icon: [SeaShell]", "Player1/Trinket3/Icon: [CopperRing]",
            "Player1/Power1/Icon: [FireBolt]", "Player1/Power2/Icon: [Rally]", "Player1/Power3/Icon: [Mend]",
            "Player2/Trinket2/Icon: [RabbitFoot]", "Player2/Trinket3/Icon: [Lantern]");
    }

    [Fact]
    public void UnlockAllOpensEveryPickForTheSession()
    {
        Run("scene 02CharacterSelector", "click UnlockAll", "click Player1/Class", "click Player1/Menu/Item6");
        // The button removes itself once used.
        Assert.Null(GameObject.Find("UnlockAll"));
        // Item6 opens without an unlock variable, since UnlockAll opened every pick.
        Assert.Equal(AnimatedClassType.Monk, Panel(1).CurrentCharacter.charClassNew);
    }
}
