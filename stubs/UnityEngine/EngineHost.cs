// Stand-in for the Unity engine: the hook through which the host program and the tests play the
// engine's part: set the folders, reset the world, register and load scenes, run frames, feed input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class EngineHost
    {
        /// <summary>Where Resources.Load reads and SaveState writes (Resources beside the program).</summary>
        public static string ResourcesFolder = Path.Combine(AppContext.BaseDirectory, "Resources");

        /// <summary>Empties the world (no messages are sent), resets time, input and the caches, starts Random from the clock,
        /// and puts every Application path (and PlayerPrefs) under applicationFolder.</summary>
        public static void Reset(string applicationFolder)
        {
            Engine.Reset();
            Time.Reset();
            Input.Reset();
            Resources.Reset();
            PlayerPrefs.Reset();
            Random.InitState(Environment.TickCount);
            Application.folder = Path.GetFullPath(applicationFolder);
            Directory.CreateDirectory(Application.persistentDataPath);
            Directory.CreateDirectory(Application.temporaryCachePath);
            Application.loadedLevelName = "";
        }

        /// <summary>Registers a scene builder; scenes are numbered (OnLevelWasLoaded) in the order registered.
        /// The builder creates the scene's objects and components; Awake runs after it returns.</summary>
        public static void RegisterScene(string name, Action builder)
        {
            Engine.scenes.RemoveAll(s => s.Key == name);
            Engine.scenes.Add(new KeyValuePair<string, Action>(name, builder));
        }

        /// <summary>Loads a scene now, as a finished Application.LoadLevel would.</summary>
        public static void LoadScene(string name)
        {
            if (Engine.scenes.Any(s => s.Key == name))
                Engine.LoadNow(name);
            else
                Engine.RequestLoad(name, null);
        }

        public static void Frames(int count)
        {
            for (int i = 0; i < count; i++)
                Engine.Frame();
        }

        /// <summary>Runs the frames that make up this many unscaled seconds.</summary>
        public static void Seconds(float seconds)
        {
            Frames((int)Math.Ceiling(seconds / Time.Step - 1e-3));
        }

        /// <summary>The keys (or KeyCode.Mouse0..2) go down in the next frame and stay held.</summary>
        public static void Press(params KeyCode[] keys)
        {
            Input.held.UnionWith(keys);
            Input.nextDown.UnionWith(keys);
        }

        public static void Release(params KeyCode[] keys)
        {
            Input.held.ExceptWith(keys);
            Input.nextUp.UnionWith(keys);
        }

        public static void MoveMouse(Vector3 position)
        {
            Input.mousePosition = position;
        }

        /// <summary>The scene's live objects, in creation order.</summary>
        public static IEnumerable<GameObject> Objects
        {
            get { return Engine.objects.ToArray(); }
        }

        /// <summary>Sets inspector members from JSON, as the data files do (the editor's part).</summary>
        public static void Populate(Component component, string json)
        {
            SceneData.Populate(component, json);
        }

        /// <summary>An inspector member's value on one line, written as the data files hold it (the editor's part).</summary>
        public static string Inspect(object value)
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(value, Newtonsoft.Json.Formatting.None, SceneData.Settings);
        }

        /// <summary>The Resources path an asset came from; null for a blank placeholder.</summary>
        public static string ResourcePath(Object asset)
        {
            return asset.resourcePath;
        }

        /// <summary>True once the game called Application.Quit.</summary>
        public static bool QuitRequested
        {
            get { return Engine.quitRequested; }
        }

        /// <summary>Destroys every object now, the persistent ones too, as Unity does when the player
        /// leaves (OnDisable, OnDestroy): the objects take back what they gave to static events.</summary>
        public static void DestroyAll()
        {
            foreach (var g in Engine.objects.Where(g => g.transform.parent == null).ToArray())
                Engine.DestroyNow(g);
        }

        /// <summary>Sends OnApplicationQuit to every active component: the loaded scene's first, then those
        /// kept with DontDestroyOnLoad (Unity holds them in a scene of their own, after the loaded one).</summary>
        public static void Quit()
        {
            foreach (var g in Engine.objects.OrderBy(g => Engine.Root(g).persistent).ToArray())
                if (g.activeInHierarchy)
                    g.SendMessage("OnApplicationQuit", SendMessageOptions.DontRequireReceiver);
        }
    }
}
