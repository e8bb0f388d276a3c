using System;
using System.IO;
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
    readonly Commands commands;
    readonly string folder = Path.Combine(Path.GetTempPath(), "scene-test-" + Guid.NewGuid().ToString("N"));

    protected SceneTest()
    {
        EngineHost.Reset(folder);
        Scenes.Register();
        commands = new Commands(Output);
    }

    protected void Run(params string[] lines)
    {
        foreach (var line in lines)
            commands.Run(line);
    }

    public void Dispose()
    {
        Directory.Delete(folder, true);
    }
}
