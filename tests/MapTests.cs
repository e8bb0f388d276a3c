/*
 * Tests of the sea map that drive the game through scripted input given to Run, then check the
 * static game state, the text in Output and the JSON save files read back with Read. Most tests
 * start a run with NewRun, act through keys, clicks, waits or SailTo, and end with Saved. Map
 * layout, party resources and quests set during a run are compared again after Restart, so the
 * tests cover what survives a new process as well as what happens inside one scene.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The game scene and the sea map: a new run's map from its seed, sailing, landing and boarding,
/// healing with food, the world's ships and quests over map time, and the run kept across a quit.
/// </summary>
public class MapTests : RunTest
{
    /// <summary>
    /// The flags are static, so without this reset a quest given or ships set moving in an earlier
    /// test of the same process would carry into this one.
    /// </summary>
    public MapTests()
    {
        // What a new process starts with: the game keeps these across scenes.
        MapGenerator.FoodQuestGiven = MapGenerator.ResurectQuestGiven = MapGenerator.ShipsMoving = false;
    }

    /// <summary>Where each island is and what grows and lives on it, where each ship is.</summary>
    static string Layout()
    {
        return string.Join("\n", Map.IslandList.Select(x => x.name + x.transform.position + x.FloraHere + x.RaceInside + x.HasShipYard)
            .Concat(Map.EnemyList.Select(x => x.name + x.transform.position)));
    }

    [Fact]
    public void ANewRunOpensTheSeaMapWithTheIslandsAndShipsOfItsSeed()
    {
        // Loading the scene without NewRun shows the opening story, and choosing its first option
        // and waiting a second leaves the dialog for the map.
        Run("scene 04Game", "show");
        Assert.Contains("Story: \"The portal closes behind Fighter and Cleric.", Output.ToString());
        Run("click Choice1/Frame/Icon", "wait 1", "show");
        Assert.Equal(UIManager.GameState.Map, UIManager.CurrentState);
        Assert.Contains("map: day 1, ship at (0.0, 0.0); Frag 10, Food 4, Dust 3, Rune 0", Output.ToString());
        // Six kingdoms, each with its shipyard and its race's ship; inns, altars and bazaars.
        Assert.Equal(new[] { Race.Elf, Race.Hollow, Race.Dwarf, Race.Goblin, Race.Forsaken, Race.Orc }.OrderBy(x => x),
            Map.IslandList.Where(x => x.HasShipYard).Select(x => x.RaceInside).OrderBy(x => x));
        // One race ship for each of the six shipyard kingdoms checked above.
        Assert.Equal(6, Map.EnemyList.Count(x => x.ShipAI == EnemyShipAI.ShipAIType.RaceShip));
        Assert.All(new[] { EncounterCategory.Inn, EncounterCategory.Altar, EncounterCategory.Bazaar }, c => Assert.Contains(Map.IslandList, x => x.Catagory == c));
        var layout = Layout();
        // The seed is written into the save, so the map can be rebuilt from it.
        Saved();
        Assert.Equal(Map.MapSeed, (int)Read("Save1.savj")["MapSeed"]);

        // Another new run with the same seed (each test's start seeds Random the same way) makes the same map.
        Restart();
        File.Delete(Path.Combine(Folder, "Saves", "Save1.savj"));
        NewRun();
        Assert.Equal(layout, Layout());
        Saved();
    }

    [Fact]
    public void TheShipSailsWithTheKeysAndTheMouseBoostsWithDustAndPicksUpCrates()
    {
        NewRun();
        // One second of D sails east; the range allows for speeding up from rest.
        Run("hold D 1");
        Assert.InRange(Ship.position.x, 1f, 5f);

        var crate = Map.CratePref.Spawn();
        crate.transform.SetParent(Map.EnemyRoot, false);
        // The crate sits 0.7 east of the ship, in the path of the next half second of D.
        crate.transform.position = Ship.position + new Vector3(0.7f, 0, 0);
        crate.Type = ResourceTypes.Food;
        crate.Amonth = 3;
        Run("hold D 0.5", "show");
        // The 4 starting food plus the crate's 3 gives 7.
        Assert.Equal(7, Party.Food);
        Assert.False(crate.gameObject.activeSelf);
        Assert.Contains("\"+3 Food\"", Output.ToString());

        // The pointer below the middle of the screen steers south.
        var z = Ship.position.z;
        Run("mouse 960 100 0 1");
        Assert.True(Ship.position.z < z - 1);
        // Space spends one dust for a boost, 3 down to 2, and counts the use in dustUsed.
        Run("key Space");
        Assert.Equal(2, Party.Dust);
        Assert.Equal(1, SaveGameManager.GetVariableCount("dustUsed"));
        Party.Dust = 0;
        // With no dust Space spends nothing, and the count does not go below zero.
        Run("key Space");
        Assert.Equal(0, Party.Dust);
        Saved();
        // A crate already picked up is not saved.
        Assert.Empty(Read("Save1.savj")["MapCrateA"]);
    }

    [Fact]
    public void LandingOnAnIslandOrMeetingAShipStartsItsEncounter()
    {
        NewRun();
        var inn = Map.IslandList.First(x => x.Catagory == EncounterCategory.Inn);
        SailTo(inn);
        Run("show");
        Assert.Equal(UIManager.GameState.Dialog, UIManager.CurrentState);
        // The landed island is kept as the current one while its encounter runs.
        Assert.Same(inn, MapGenerator.CurrentPlayerIsland);
        Assert.Contains("Story: \"Warm bread and a dry bed wait at the inn.\"", Output.ToString());

        Run("click Choice1/Frame/Icon", "wait 2");
        Assert.True(inn.VisitedMark.enabled);
        var elf = Map.EnemyList.First(x => x.ShipRace == Race.Elf);
        // The elf ship is placed 1.5 north, so holding W sails into it.
        elf.transform.position = Ship.position + new Vector3(0, 0, 1.5f);
        Run("hold W 1", "wait 1", "show");
        Assert.Equal(UIManager.GameState.Dialog, UIManager.CurrentState);
        Assert.Same(elf, PlayerShipHandle.CurrentEncounteredShip);
        Assert.Contains("Story: \"Elves greet you from their slender ship.\"", Output.ToString());
        Saved();
    }

    [Fact]
    public void FoodHealsOneHeroAHeroWithItsHotkeyOrFillsHimUp()
    {
        Run("scene 04Game");
        Party.Player1.CurrentHealth = 10;
        Party.Player2.CurrentHealth = 10;
        // On the first slot one portion heals 4 at normal difficulty: 10 + 4 = 14, and food drops
        // from 4 to 3.
        Run("click Choice1/Frame/Icon", "wait 1", "click Slot1/Stone/Food/HealOne", "show");
        Assert.Equal(14, Party.Player1.CurrentHealth);
        Assert.Equal(3, Party.Food);
        Assert.Contains("Slot1/Stone/Health: \"14/30\"", Output.ToString());
        Run("key Alpha2");
        Assert.Equal(14, Party.Player2.CurrentHealth);
        // Control with the hotkey eats until full or out of food.
        Run("key LeftControl+Alpha1");
        // Control+1 with 2 food left eats both: 14 + 4 + 4 = 22, food 0.
        Assert.Equal(22, Party.Player1.CurrentHealth);
        Assert.Equal(0, Party.Food);
        Run("click Slot2/Stone/Food/HealAll");
        // HealAll with no food changes nothing.
        Assert.Equal(14, Party.Player2.CurrentHealth);

        // At Easy a portion heals twice as much. Eating until full stops once a whole portion would
        // not fit; the dead eat nothing, and neither do the healthy.
        SaveGameManager.GlobalPrefs.SetValue("难度", 0);
        Party.Food = 4;
        Party.Player1.CurrentHealth = 10;
        Party.Player2.CurrentHealth = 0;
        Run("key LeftControl+Alpha1");
        // At Easy a portion heals 8: 10 + 8 = 18, then 26; a third would make 34, past the 30
        // maximum, so eating stops with 2 food left.
        Assert.Equal(26, Party.Player1.CurrentHealth);
        // Player 2 is dead and eats nothing; the first 1 heals 26 to 30 and leaves 1 food; the
        // second finds him full and eats nothing.
        Run("key Alpha2", "key Alpha1", "key Alpha1");
        Assert.Equal(0, Party.Player2.CurrentHealth);
        Assert.Equal(30, Party.Player1.CurrentHealth);
        Assert.Equal(1, Party.Food);
        Saved();
        Assert.Equal(new[] { 30, 0 }, Read("Save1.savj")["TeamHealth"].ToObject<int[]>());
        // The food eaten is counted across runs for the achievement.
        Assert.Equal(7, (int)Read("Player1.savj")["FoodEaten"]);
    }

    [Fact]
    public void AnIslandOrShipWithAQuestPlaysItsEncounterAndLosesItsMark()
    {
        NewRun();
        // Single asserts that exactly one encounter of the Quest category exists.
        var cargo = EncounterDatabase.EncounterData[EncounterCategory.Quest].Single();
        var island = Map.GetFollowUpIslandForEncounter(cargo);
        island.SetQuest(cargo);
        SailTo(island);
        Run("show");
        Assert.Contains("Story: \"A crate of supplies was washed ashore here", Output.ToString());
        // The quest is cleared from the island once its encounter starts, which removes the
        // island's mark.
        Assert.Null(island.PreSetEncounter);

        Run("click Choice1/Frame/Icon", "wait 2");
        var elf = Map.EnemyList.First(x => x.ShipRace == Race.Elf);
        // The same quest placed on a ship plays when the ship is met.
        elf.SetQuest(cargo);
        elf.transform.position = Ship.position + new Vector3(0, 0, 1.5f);
        Run("hold W 1", "wait 1");
        Assert.Equal(UIManager.GameState.Dialog, UIManager.CurrentState);
        Assert.Equal("Lost Cargo", Singleton<EncounterManager>.Instance.CurrentEncounter.EncounterName);
        Assert.Null(elf.PreSetEncounter);
        Saved();
    }

    [Fact]
    public void AQuestWithNoDialogsIsReportedAndAnEncounterIsPlayedInstead()
    {
        NewRun();
        var island = Map.IslandList.First();
        // An encounter with an empty Dialogs array cannot be played.
        island.SetQuest(new Encounter_Holder { EncounterName = "Wreck", Dialogs = new Dialog_Holder[0] });
        SailTo(island);
        Assert.Equal(UIManager.GameState.Dialog, UIManager.CurrentState);
        Assert.NotEqual("Wreck", Singleton<EncounterManager>.Instance.CurrentEncounter.EncounterName);
        // The report is a line of JSON in Errors.jsonl, and Single asserts that this test wrote
        // exactly one.
        var report = JObject.Parse(File.ReadAllLines(Path.Combine(Application.persistentDataPath, "Parse", "Errors.jsonl")).Single());
        Assert.Equal(new[] { "Wreck", Environment.UserName, "LoadFixEncounter was passed empty dialog encounter Wreck" },
            new[] { (string)report["EncounterName"], (string)report["User"], (string)report["Error"] });
        Saved();
    }

    [Fact]
    public void ShipsRaidAndBuildOverMapTimeAndQuestsAreGivenOnTheMap()
    {
        Run("scene 04Game");
        // Out of food and liked by the elves: the map gives the inn's quest and sends the adventurers.
        Party.Food = 0;
        Party.AddReputation(Race.Elf, 5);
        // Past the first half hour the raiders come sooner.
        SaveGameManager.GlobalPrefs.SetValue("TotalPlayTime", 3600);
        Run("click Choice1/Frame/Icon", "wait 1", "show");
        // Single asserts that exactly one island and one ship received a quest from the map.
        var inn = Map.IslandList.Single(x => x.PreSetEncounter != null);
        Assert.Equal(EncounterCategory.Inn, inn.Catagory);
        var adventurers = Map.EnemyList.Single(x => x.PreSetEncounter != null);
        Assert.Equal("Adventure Ship", adventurers.PreSetEncounter.EncounterName);
        Assert.NotNull(adventurers.SummonedMarker);
        Assert.Contains("quest \"Harbour Inn\": " + inn.name, Output.ToString());
        Assert.Contains("UI/MapUI/AlliencePanel/TutorialTip(Clone)/Header: \"Reputation\"", Output.ToString());
        // Two quest arrows, matching the inn and the adventurers' ship found above.
        Assert.Equal(2, Singleton<UIManager>.Instance.MapUI.QuestArrowRoot.childCount);

        // The world runs as while sailing, far from the player's ship.
        var docks = Map.IslandList.First(x => x.HasShipYard);
        var ships = Map.EnemyList.ToList();
        // One short of the cost, so one more resource reaching the docks during the wait completes
        // a race ship.
        docks.CurrentResource = Map.ResourceNeededForRaceShip - 1;
        // Far from every island and ship, the player meets nothing during the wait.
        Ship.position = new Vector3(80, 0, 80);
        PlayerShipHandle.ForceResumeGame = true;
        Run("wait 25");
        Assert.True(Map.MapTime > 20);
        Assert.Contains(Map.EnemyList.Except(ships), x => x.ShipRace == docks.RaceInside && x.ShipAI == EnemyShipAI.ShipAIType.RaceShip);
        // Vorn raiders have appeared and razed an island during the 25 seconds.
        Assert.NotEmpty(Map.EnemyShipDict[Race.Vorn]);
        Assert.Contains(Map.IslandList, x => x.Razed && x.RaceInside == Race.Vorn);
        PlayerShipHandle.ForceResumeGame = false;
        Saved();
    }

    [Fact]
    public void AShipyardBuildsAgainAfterTheMapClosedOnABuild()
    {
        NewRun();
        var docks = Map.IslandList.First(x => x.HasShipYard);
        var ships = Map.EnemyShipDict[docks.RaceInside].Count;
        // The ship lands while the docks' first build waits on its effect.
        docks.DropResources(Map.ResourceNeededForRaceShip);
        SailTo(Map.IslandList.First(x => x.Catagory == EncounterCategory.Inn));
        Choose("Set sail");
        docks.DropResources(Map.ResourceNeededForRaceShip);
        Run("wait 20");
        // Over the 20 seconds the docks' race gains exactly one ship.
        Assert.Equal(ships + 1, Map.EnemyShipDict[docks.RaceInside].Count);
        Saved();
    }

    [Fact]
    public void LeavingAndComingBackRestoresTheMapTheShipAndTheTime()
    {
        NewRun();
        var altar = Map.IslandList.First(x => x.Catagory == EncounterCategory.Altar);
        SailTo(altar);
        Run("click Choice1/Frame/Icon", "wait 2", "hold S 1", "key Space", "wait 1");
        // A quest waiting on an island, a crate floating on the sea.
        var quest = Map.IslandList.First(x => x.Catagory == EncounterCategory.NotAssigned);
        quest.SetQuest(EncounterDatabase.EncounterData[EncounterCategory.Quest].Single());
        // The quest, the crates and the ships are each saved by their own call, so each is saved
        // before the quit.
        SaveGameManager.SaveQuests();
        var crate = Map.CratePref.Spawn();
        crate.transform.SetParent(Map.EnemyRoot, false);
        crate.transform.localPosition = new Vector3(30, 0, 30);
        SaveGameManager.SaveMapCrates();
        // A scout keeps its part.
        Map.EnemyList[0].ShipAI = EnemyShipAI.ShipAIType.RaceScout;
        SaveGameManager.SaveShips();
        Saved();
        var layout = Layout();
        var ship = Ship.position;
        var time = Map.MapTime;

        Restart();
        // Continue on the main menu loads the saved run straight into the game scene's map.
        Run("scene 01MainMenu", "click Continue", "wait 3");
        Assert.Equal("04Game", Application.loadedLevelName);
        Assert.Equal(UIManager.GameState.Map, UIManager.CurrentState);
        // Only island lines are compared, because enemy ships keep moving with map time.
        Assert.Equal(layout.Split('\n').Where(x => x.StartsWith("Island")), Layout().Split('\n').Where(x => x.StartsWith("Island")));
        Assert.Equal(altar.index, Map.IslandList.Single(x => x.VisitedMark.enabled).index);
        Assert.InRange((Ship.position - ship).magnitude, 0, 0.01f);
        // Map time resumes from its saved value, give or take one second of waiting.
        Assert.InRange(Map.MapTime, time, time + 1);
        Assert.Equal(6, Map.EnemyList.Count);
        // The scout's role survives the reload instead of being rebuilt from the seed.
        Assert.Equal(EnemyShipAI.ShipAIType.RaceScout, Map.EnemyList[0].ShipAI);
        Assert.Equal(2, Party.Dust);
        Assert.Equal("Lost Cargo", Map.IslandList[quest.index].PreSetEncounter.EncounterName);
        Assert.Equal(new Vector3(30, 0, 30), Map.EnemyRoot.GetComponentInChildren<MapCrateHandle>().transform.localPosition);
        Saved();
    }
}
