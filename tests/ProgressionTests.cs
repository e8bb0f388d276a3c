using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Progression and the end of a run: achievements and their personas, the one-time tips, the log,
/// pause and help, the end of a lost or won run with its end video, and the debug keys.
/// </summary>
public class ProgressionTests : RunTest
{
    /// <summary>The portal tale gives the last stand as a quest; its way home through the portal wins the run.</summary>
    void WinTheRun()
    {
        Land("Portal Tale");
        Choose("Set sail");
        Run("wait 5");
        SailTo(Map.IslandList.Single(x => x.PreSetEncounter != null && x.PreSetEncounter.EncounterName == "The Last Stand"));
        Choose("Go home through the portal");
    }

    [Fact]
    public void CountersReachAchievementsWhosePersonasGoToTheHeroesWithTheirBoxesAndTheCountsAreKept()
    {
        // A battle won in an earlier run: the first landing's global check reaches both Steam
        // achievements at once. An added achievement asks a hero for a persona; that check has none.
        NewRun();
        SaveGameManager.SetEncounterVariable("Ac|GlbBattleWon", true);
        var achievements = SingletonWithFullInspector<AchievementManager>.Instance;
        achievements.Achivements = achievements.Achivements.Concat(new[] { new AchievementManager.Achivement {
            Triggers = new AchievementManager.AchivementTriggerBase[] { new AchievementManager.PersonaCheck { PersonaName = "Scavenger" } },
            Rewards = new AchievementManager.AchivementReward[] { new AchievementManager.SteamAchievement { Name = "Devout" } } } }).ToArray();
        // Twenty fragments found: each hero has the persona for three days.
        Land("Sunken Temple");
        Choose("Pray at the altar");
        var shown = Shown();
        Assert.Contains("RewardBox(Clone): \"Fighter gained Scavenger\\n\\nFinds fragments where others see sand. Lasts a few days.\" [Unlock]", shown);
        Assert.Contains("RewardBox(Clone): \"Cleric gained Scavenger", shown);
        Assert.Contains(Party.Player1.SaveData.PersonaEndDates, x => x.First == "Scavenger");
        // A first landing over all runs is a Steam achievement, and so is a first won battle.
        Assert.Equal(new[] { "Landfall", "Victor" }, SaveGameManager.Data.PersonaUsedPerChar[4]);
        Assert.DoesNotContain("Wayfarer", shown);
        Choose("Set sail");
        // Out at sea, the days pass at full speed: the persona leaves when its three are over.
        Ship.position = new Vector3(80, 0, 80);
        PlayerShipHandle.ForceResumeGame = true;
        Run("wait 35");
        PlayerShipHandle.ForceResumeGame = false;
        Assert.DoesNotContain(Party.Player1.CharacterUpgrades, x => x.Name == "Scavenger");
        Assert.Contains(Party.Player1.CharacterUpgrades, x => x.Name == "Tidebound");

        Land("Quiet Shore");
        Assert.Contains("RewardBox(Clone): \"Fighter gained Wayfarer\\n\\nHas set foot on many shores.\" [Unlock]", Shown());
        Assert.Contains(Party.Player2.CharacterUpgrades, x => x.Name == "Wayfarer");
        Choose("Look around");
        Choose("Set sail");
        Saved();
        // The run's count per hero and the count over all runs.
        Assert.Equal(2, (int)Read("Save1.savj")["EncounterDict"]["Ac|Lcl0IslVst"]);
        Assert.Equal(2, (int)Read("Player1.savj")["__GloAc|GlbIslVst"]);

        // After a restart the counts go on, and a persona once given is not given again.
        Restart();
        Run("scene 04Game");
        Land("Quiet Shore");
        Assert.DoesNotContain("gained Wayfarer", Shown());
        Assert.Equal(3, AchievementManager.GetLocalScore("0IslVst"));
        WaitForSave();
    }

    [Fact]
    public void ATipShowsOnTheFirstMapAndDialogAndNotAgainOnceRecorded()
    {
        NewRun();
        Assert.Contains("TutorialTip(Clone)/Header: \"The open sea\"", Shown());
        Land("Fishing Village");
        Assert.Contains("TutorialTip(Clone)/Header: \"Special choices\"", Shown());
        // A choice closes it.
        Choose("Ask about the sea");
        Assert.DoesNotContain("TutorialTip", Shown());
        Choose("Set sail");
        Saved();

        Restart();
        Run("scene 04Game");
        Assert.DoesNotContain("The open sea", Shown());
        Land("Fishing Village");
        Assert.DoesNotContain("Special choices", Shown());
        WaitForSave();
    }

    [Fact]
    public void TheLogHoldsMapAndDialogEventsTheHistoryKeyTogglesItAndItIsSavedOnQuit()
    {
        Land("Quiet Shore");
        Assert.DoesNotContain("History/Log", Shown());
        Run("key H");
        var log = Shown().Split('\n').Single(x => x.Contains("History/Log"));
        Assert.Contains("Fighter and Cleric step through the portal.", log);
        Assert.Contains("- Landed on ", log);
        Assert.Contains("Gulls circle over an empty beach.", log);
        Run("key H");
        Assert.DoesNotContain("History/Log", Shown());
        WaitForSave();

        Restart();
        Assert.Contains("Gulls circle over an empty beach.", (string)Read("History1.txt")["History"]);
        Run("scene 04Game", "key H");
        Assert.Contains("Gulls circle over an empty beach.", Shown());
        WaitForSave();
    }

    [Fact]
    public void OptionsPausesTheGameAndBlocksInputUntilPressedAgainAndHelpToggles()
    {
        NewRun();
        Run("click Heads/Options");
        Assert.True(PauseMenu.IsPaused);
        Assert.Contains("UI/Pause/Title: \"Paused\"", Shown());
        var ship = Ship.position;
        Run("hold D 1");
        Assert.Equal(ship, Ship.position);

        Run("click Heads/Options", "hold D 1");
        Assert.False(PauseMenu.IsPaused);
        Assert.DoesNotContain("Paused", Shown());
        Assert.NotEqual(ship, Ship.position);

        Run("click Heads/Help");
        Assert.Contains("UI/Help/Screen/Text:", Shown());
        Run("click Heads/Help");
        Assert.DoesNotContain("UI/Help/Screen", Shown());
        WaitForSave();
    }

    [Fact]
    public void ALowerScoreKeepsTheHighScoreAndMainMenuLeavesTheEndScreen()
    {
        NewRun();
        SaveGameManager.GlobalPrefs.SetValue(EndGameScreenHandle.HighScore, 500);
        Singleton<UIManager>.Instance.ShowGameEnd(false);
        Run("wait 1");
        Assert.DoesNotContain("HighScore", Shown());
        Assert.Equal(500, SaveGameManager.GlobalPrefs.GetValue<int>(EndGameScreenHandle.HighScore, 0));
        Run("click EndGame/MainMenu");
        Assert.Equal("01MainMenu", Application.loadedLevelName);
        WaitForSave();
    }

    [Fact]
    public void AWonRunUnlocksByDifficultyThenItsFirstEndVideoPlaysUnskippedBeforeTheWinScreen()
    {
        NewRun();
        SaveGameManager.GlobalPrefs.SetValue("难度", 2);
        WinTheRun();
        Assert.True(SaveGameManager.HasEncounterVariable("EndGameWatchedOnce"));
        Assert.Equal("05EndVideo1", Application.loadedLevelName);
        Run("key Space", "key Space");
        Assert.Contains("EndVideo: [movie playing]", Shown());
        Assert.DoesNotContain("EndGame", Shown());

        Run("wait 20");
        var shown = Shown();
        Assert.Contains("UI/EndGame/Tomb1/Name: \"Fighter\"", shown);
        Assert.Contains("UI/EndGame/Score: ", shown);
        // Hard: three unlocks, the first a class.
        var rewards = shown.Split('\n').Where(x => x.Contains("EndReward(Clone)/Name")).ToList();
        Assert.Equal(3, rewards.Count);
        Assert.Contains(rewards[0].Split('"')[1], System.Enum.GetNames(typeof(AnimatedClassType)));
        Assert.True(SaveGameManager.HasEncounterVariable("Unlock_" + rewards[0].Split('"')[1]));
        Run("click EndGame/Restart");
        Assert.Equal("02CharacterSelector", Application.loadedLevelName);
        WaitForSave();
    }

    [Fact]
    public void ALaterWinsEndVideoIsSkippedByASecondKey()
    {
        NewRun();
        SaveGameManager.SetEncounterVariable("EndGameWatchedOnce", true, 1);
        WinTheRun();
        // Normal difficulty: two unlocks, and the heroes carried to the end screen.
        Assert.Equal(2, SaveGameManager.Data.UnlocksThisGame.Count);
        Assert.Equal(new[] { Party.Player1, Party.Player2 }, BattleSetter.StaticPlayersSpawned);
        Assert.Equal("05EndVideo2", Application.loadedLevelName);
        Run("key Space");
        Assert.DoesNotContain("EndGame", Shown());
        Run("key Space", "wait 1");
        Assert.Contains("UI/EndGame/Restart", Shown());
        WaitForSave();
    }

    [Fact]
    public void CAndPShowTheEncounterPathAndErrorsShowUntilTheStateChanges()
    {
        Run("scene 04Game", "key C+P");
        Assert.Contains("Story: \"Through the Portal : ", Shown());
        Debug.LogError("The map lost its way.");
        Run("frames 1");
        Assert.Contains("UI/Errors: \"The map lost its way.\\n\"", Shown());
        Run("click Choice1/Frame/Icon", "wait 5");
        Assert.DoesNotContain("UI/Errors", Shown());
        WaitForSave();
    }
}
