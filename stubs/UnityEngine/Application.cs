// Stand-in for the Unity engine: Application (paths under the one folder the host sets, scene
// loading through the host's scene builders, the integrity check that never passes) and Debug
// (to standard output and to Application.logMessageReceived).
using System;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Warning, Log, Exception }

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static class Application
    {
        internal static string folder = Path.Combine(AppContext.BaseDirectory, "AppData");

        public static string dataPath { get { return folder; } }
        public static string persistentDataPath { get { return Path.Combine(folder, "Persistent"); } }
        public static string temporaryCachePath { get { return Path.Combine(folder, "Temp"); } }
        public static string streamingAssetsPath { get { return Path.Combine(folder, "StreamingAssets"); } }

        public static string loadedLevelName { get; internal set; }

        public static bool isLoadingLevel
        {
            get { return Engine.loads.Exists(l => l.allowSceneActivation); }
        }

        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; }

        /// <summary>The stand-in can check, and the check always fails: this is not a genuine build.</summary>
        public static bool genuineCheckAvailable { get { return true; } }
        public static bool genuine { get { return false; } }

        public static event LogCallback logMessageReceived;

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            if (logMessageReceived != null)
                logMessageReceived(condition, stackTrace, type);
        }

        /// <summary>The scene is built at the end of the frame.</summary>
        public static void LoadLevel(string name)
        {
            Engine.RequestLoad(name, new AsyncOperation());
        }

        public static AsyncOperation LoadLevelAsync(string name)
        {
            var op = new AsyncOperation();
            Engine.RequestLoad(name, op);
            return op;
        }

        /// <summary>The host sends OnApplicationQuit and exits after the current command.</summary>
        public static void Quit()
        {
            Engine.quitRequested = true;
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Write("", message + "", "", LogType.Log);
        }

        public static void LogWarning(object message)
        {
            Write("Warning: ", message + "", "", LogType.Warning);
        }

        public static void LogError(object message)
        {
            Write("Error: ", message + "", "", LogType.Error);
        }

        public static void LogException(Exception exception)
        {
            Write(exception.GetType().Name + ": ", exception.Message, exception.StackTrace ?? "", LogType.Exception);
        }

        static void Write(string prefix, string text, string stackTrace, LogType type)
        {
            Console.WriteLine(prefix + text + (stackTrace == "" ? "" : "\n" + stackTrace));
            Application.Log(text, stackTrace, type);
        }
    }
}
