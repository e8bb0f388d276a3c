using System;
using System.IO;
using UnityEngine;

/// <summary>
/// The start: builds the named scene (default: the intro), plays its first two seconds, then reads
/// commands from standard input, one a line (see Commands and README). End of input quits.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // The user's Documents folder, as an OS has it: the game keeps its user stories there.
        Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents"));
        EngineHost.Reset(Path.Combine(AppContext.BaseDirectory, "AppData"));
        Scenes.Register();
        var commands = new Commands(Console.Out);
        commands.Run("scene " + (args.Length > 0 ? string.Join(" ", args) : Scenes.First));
        string line;
        while (!commands.Quit && (line = Console.ReadLine()) != null)
            commands.Run(line);
        if (!commands.Quit)
            commands.Run("quit");
    }
}
