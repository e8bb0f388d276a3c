/*
 * Checks that the save store outlives a restart on the same folder. A run variable that was saved
 * is read back once. A changed SaveVersion or _PairCode in the global prefs makes the next start
 * drop run variables and history but keep Unlock_Fighter. A changed key binding comes back from
 * the player save. Each test writes, lets WaitForSave run the delayed write and compare the file,
 * then calls Restart, which quits and starts again on the same Folder.
 */
using System.IO;
using UnityEngine;
using Xunit;

public class SaveTests : SceneTest
{
    /// <summary>What Controls' static constructor does when a process starts.</summary>
    static void StartControls()
    {
        // Reset comes before load so that load starts from the defaults, not from bindings left in
        // the statics by an earlier call.
        Controls.Reset();
        Controls.load();
    }

    [Fact]
    public void ARunVariableIsThereAfterARestart()
    {
        Run("scene 01MainMenu");
        // Opening the main menu alone makes Save1.savj, and Unlock_Fighter is already set before
        // any play.
        Assert.True(File.Exists(Path.Combine(Folder, "Saves", "Save1.savj")));
        Assert.True(SaveGameManager.HasEncounterVariable("Unlock_Fighter"));

        SaveGameManager.SetEncounterVariable("MetTheHermit", false);
        // Without this wait the delayed write could still be pending at the quit, and the variable
        // would not be on disk to read back.
        WaitForSave();
        Restart();
        Run("scene 01MainMenu");

        // A count of 1 means the variable set once is read back once after the restart, not added
        // a second time.
        Assert.Equal(1, SaveGameManager.GetVariableCount("MetTheHermit"));
    }

    [Fact]
    public void AChangedSaveVersionOrPairCodeResetsTheRun()
    {
        Run("scene 01MainMenu");
        SaveGameManager.SetEncounterVariable("MetTheHermit", false);
        WaitForSave();
        // This is set after the save, so it reaches disk only through the quit in Restart.
        SaveGameManager.GlobalPrefs.SetValue("SaveVersion", 12);
        Restart();
        Run("scene 01MainMenu");
        // The start that resets the run saves again; this waits for that save before the files are
        // read.
        WaitForSave();

        Assert.False(SaveGameManager.HasEncounterVariable("MetTheHermit"));
        // The start rewrote Player1.savj with 13 in place of the 12 that was stored.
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
        // After the reset, the run save carries the player save's pair code again.
        Assert.Equal(Read("Save1.savj")["_PairCode"], Read("Player1.savj")["_PairCode"]);
        Assert.True(SaveGameManager.HasEncounterVariable("Unlock_Fighter"));
    }

    [Fact]
    public void AChangedKeyBindingIsLoadedBackFromThePlayerSave()
    {
        Run("scene 01MainMenu");
        StartControls();
        // This binding is saved before the quit, and StartControls after the restart must load it
        // back.
        InputControl.setKey("Ship Boost", KeyCode.B);
        Controls.save();
        Restart();
        Run("scene 01MainMenu");
        StartControls();
        EngineHost.Press(KeyCode.B);
        Run("frames 1");

        Assert.True(InputControl.GetButtonDown(Controls.buttons.ShipBoost));
        // Pressing B fires ShipBoost and not SkipPhase, so B was not also bound to SkipPhase.
        Assert.False(InputControl.GetButtonDown(Controls.buttons.SkipPhase));
        // The bindings are static: the tests after this one play with the defaults.
        Controls.Reset();
    }
}
