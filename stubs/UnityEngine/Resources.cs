// Stand-in for the Unity engine: Resources, read from the Resources folder beside the program.
// Text files load as TextAsset, `*.json` as prefab GameObjects (see SceneData), anything else
// (art, sound) as a blank placeholder named after the file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    public static class Resources
    {
        static readonly string[] TextFiles = { ".txt", ".xml", ".opml", ".csv", ".bytes", ".json" };
        static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();

        internal static void Reset()
        {
            cache.Clear();
        }

        public static T Load<T>(string path) where T : Object
        {
            return (T)Load(path, typeof(T));
        }

        public static Object Load(string path)
        {
            return Load(path, typeof(Object));
        }

        /// <summary>The same path and type give the same asset. Art of a given type is a placeholder even
        /// when its file is missing; a missing prefab, or nothing at an untyped path, gives null.</summary>
        public static Object Load(string path, Type type)
        {
            string key = path + "|" + type.FullName;
            Object asset;
            if (cache.TryGetValue(key, out asset))
                return asset;
            var full = Path.Combine(EngineHost.ResourcesFolder, path);
            var dir = Path.GetDirectoryName(full);
            var files = Directory.Exists(dir) ? Directory.GetFiles(dir, Path.GetFileName(full) + ".*") : new string[0];
            var json = files.FirstOrDefault(f => f.EndsWith(".json"));
            var text = files.FirstOrDefault(f => TextFiles.Contains(Path.GetExtension(f)));
            if (json != null && type != typeof(TextAsset) && type != typeof(GameObject))
            {
                var prefab = (GameObject)Load(path, typeof(GameObject));
                return cache[key] = type == typeof(Object) || prefab == null ? prefab : prefab.components.FirstOrDefault(type.IsInstanceOfType);
            }
            if (json != null && type == typeof(GameObject))
                asset = SceneData.BuildPrefab(JObject.Parse(File.ReadAllText(json)));
            else if (text != null && type.IsAssignableFrom(typeof(TextAsset)))
                asset = new TextAsset { text = File.ReadAllText(text) };
            else if (IsArt(type) || (files.Length > 0 && type == typeof(Object)))
                asset = (Object)Activator.CreateInstance(IsArt(type) ? type : typeof(Texture2D), true);
            if (asset != null)
            {
                asset.name = Path.GetFileName(path);
                asset.resourcePath = path;
            }
            return cache[key] = asset;
        }

        static bool IsArt(Type type)
        {
            return !typeof(Component).IsAssignableFrom(type) && type != typeof(GameObject) && type != typeof(Object) && type != typeof(TextAsset);
        }

        /// <summary>Every asset in the folder and below it.</summary>
        public static Object[] LoadAll(string path)
        {
            var dir = Path.Combine(EngineHost.ResourcesFolder, path);
            if (!Directory.Exists(dir))
                return new Object[0];
            return Directory.GetFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => Path.GetRelativePath(EngineHost.ResourcesFolder, f).Replace('\\', '/'))
                .Select(f => f.Substring(0, f.Length - Path.GetExtension(f).Length)).Distinct()
                .Select(f => Load(f)).Where(a => a != null).ToArray();
        }

        public static ResourceRequest LoadAsync(string path)
        {
            return new ResourceRequest { asset = Load(path), isDone = true, progress = 1 };
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation { isDone = true, progress = 1 };
        }
    }
}
