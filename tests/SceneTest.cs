using System;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The engine's state is global: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A fresh world and a temporary application folder for each test; scenes are driven with the
/// commands a player types.
/// </summary>
public abstract class SceneTest : IDisposable
{
    protected readonly StringWriter Output = new StringWriter();
    Commands commands;
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "scene-test-" + Guid.NewGuid().ToString("N"));

    protected SceneTest()
    {
        Start();
    }

    /// <summary>As a new process would: the save manager's static stores are read again on its Awake.</summary>
    void Start()
    {
        // The user's home (and its Documents, where the user stories lie) is the test's folder.
        Environment.SetEnvironmentVariable("HOME", Folder);
        Directory.CreateDirectory(Path.Combine(Folder, "Documents"));
        EngineHost.Reset(Folder);
        // The tests' own seed, so their maps and luck repeat.
        UnityEngine.Random.InitState(0);
        SaveGameManager.pPrefs = SaveGameManager.GlobalPrefs = null;
        SaveGameManager.Data = null;
        SaveGameManager.EncounterVariables = null;
        // A save still pending when the last run quit (quitting on the map saves it) is done with.
        typeof(SaveGameManager).GetField("saving", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        // The game keeps these across scenes; a new process starts without them.
        FXManager.StopSlowMo();
        BattleSetter.StaticPlayersSpawned = null;
        SaveGameManager.IsLoading = false;
        MapGenerator.CurrentPlayerIsland = null;
        PlayerShipHandle.ForceResumeGame = false;
        PauseMenu.IsPaused = false;
        EncounterManager.CheatUsed = false;
        Scenes.Register();
        commands = new Commands(Output);
    }

    /// <summary>Quits and starts again on the same application folder.</summary>
    protected void Restart()
    {
        Run("quit");
        Start();
    }

    protected void Run(params string[] lines)
    {
        foreach (var line in lines)
            commands.Run(line);
    }

    /// <summary>A file of Saves/ as the store wrote it.</summary>
    protected JObject Read(string saveFile)
    {
        return JObject.Parse(File.ReadAllText(Path.Combine(Folder, "Saves", saveFile)));
    }

    /// <summary>
    /// SaveGameManager.Save writes the run half a second later, on the main thread: runs the frames,
    /// then checks that Save1.savj holds what the store holds.
    /// </summary>
    protected void WaitForSave()
    {
        Run("wait 1");
        Assert.Equal(JsonConvert.SerializeObject(SaveGameManager.pPrefs.library, Formatting.Indented),
            File.ReadAllText(Path.Combine(Folder, "Saves", "Save1.savj")));
    }

    public void Dispose()
    {
        // As the process would end: the scene's objects take back their handlers from static events.
        EngineHost.DestroyAll();
        Directory.Delete(Folder, true);
    }
}
