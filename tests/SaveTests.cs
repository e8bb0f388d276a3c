using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class SaveTests : SceneTest
{
    /// <summary>A history log out of the game scene, its label included.</summary>
    static HistoryHandle History()
    {
        var go = new GameObject("History");
        go.SetActive(false);
        var history = go.AddComponent<HistoryHandle>();
        history.AllHistory = go.AddComponent<UILabel>();
        go.SetActive(true);
        return history;
    }

    /// <summary>What Controls' static constructor does when a process starts.</summary>
    static void StartControls()
    {
        Controls.Reset();
        Controls.load();
    }

    [Fact]
    public void ARunVariableAndTheHistoryAreThereAfterARestart()
    {
        Run("scene 01MainMenu");
        Assert.True(File.Exists(Path.Combine(Folder, "Saves", "Save1.savj")));
        Assert.True(SaveGameManager.HasEncounterVariable("Unlock_Fighter"));

        SaveGameManager.SetEncounterVariable("MetTheHermit", false);
        History().AddCombatLog("The crew landed on Gull Rock");
        WaitForSave();
        Restart();
        Run("scene 01MainMenu");
        var history = History();
        Run("frames 1");

        Assert.Equal(1, SaveGameManager.GetVariableCount("MetTheHermit"));
        Assert.Contains("Gull Rock", history.AllHistory.text);
    }

    [Fact]
    public void AChangedSaveVersionOrPairCodeResetsTheRun()
    {
        Run("scene 01MainMenu");
        SaveGameManager.SetEncounterVariable("MetTheHermit", false);
        WaitForSave();
        SaveGameManager.GlobalPrefs.SetValue("SaveVersion", 12);
        Restart();
        Run("scene 01MainMenu");
        WaitForSave();

        Assert.False(SaveGameManager.HasEncounterVariable("MetTheHermit"));
        Assert.Equal(13, (int)Read("Player1.savj")["SaveVersion"]);

        SaveGameManager.SetEncounterVariable("MetTheHermit", false);
        SaveGameManager.SetHistory("The crew landed on Gull Rock");
        WaitForSave();
        // The player save of another run: quitting writes it.
        SaveGameManager.GlobalPrefs.SetValue("_PairCode", 7);
        Restart();
        Run("scene 01MainMenu");

        Assert.False(SaveGameManager.HasEncounterVariable("MetTheHermit"));
        Assert.Equal("", SaveGameManager.GetHistory());
        Assert.Equal(Read("Save1.savj")["_PairCode"], Read("Player1.savj")["_PairCode"]);
        Assert.True(SaveGameManager.HasEncounterVariable("Unlock_Fighter"));
    }

    [Fact]
    public void AChangedKeyBindingIsLoadedBackFromThePlayerSave()
    {
        Run("scene 01MainMenu");
        StartControls();
        var b = Controls.buttons;
        Assert.Equal("Space E H Alpha1 Alpha2 Alpha3 Alpha1 Alpha2 Alpha3 Alpha4", string.Join(" ",
            new[] { b.ShipBoost, b.SkipPhase, b.History, b.Power1, b.Power2, b.Power3, b.Heal1, b.Heal2, b.Heal3, b.Heal4 }.Select(k => k.primaryInput)));

        InputControl.setKey("Ship Boost", KeyCode.B);
        Controls.save();
        Restart();
        Run("scene 01MainMenu");
        StartControls();
        EngineHost.Press(KeyCode.B);
        Run("frames 1");

        Assert.True(InputControl.GetButtonDown(Controls.buttons.ShipBoost));
        Assert.False(InputControl.GetButtonDown(Controls.buttons.SkipPhase));
        // The bindings are static: the tests after this one play with the defaults.
        Controls.Reset();
    }
}
