// Stand-in for the SardonicMe.Perlib save plug-in: a typed key/value store kept in a file as JSON
// (Newtonsoft.Json). A store made without a file stays in memory. Password and FileNameForSteam are
// kept as given; nothing is encrypted and nothing is mirrored to Steam.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SardonicMe.Perlib
{
    public class Perlib
    {
        /// <summary>
        /// Each value as JSON, converted to the type asked for when it is read, so a value stored as
        /// one type can be read as another it converts to (an int as a string).
        /// </summary>
        public Dictionary<string, JToken> library = new Dictionary<string, JToken>();

        public string Password { get; set; }

        public string FileNameForSteam { get; set; }

        private readonly string path;

        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ObjectCreationHandling = ObjectCreationHandling.Replace,
            DateParseHandling = DateParseHandling.None
        };

        private static readonly JsonSerializer serializer = JsonSerializer.Create(settings);

        public Perlib(FileInfo file)
        {
            path = file == null ? null : file.FullName;
        }

        public bool Exists
        {
            get { return path != null && File.Exists(path); }
        }

        public void Open()
        {
            library.Clear();
            if (Exists)
            {
                foreach (var item in JsonConvert.DeserializeObject<Dictionary<string, JToken>>(File.ReadAllText(path), settings))
                    library.Add(item.Key, item.Value);
            }
        }

        public void Save()
        {
            if (path == null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonConvert.SerializeObject(library, Formatting.Indented));
        }

        public bool HasKey(string key)
        {
            return library.ContainsKey(key);
        }

        public T GetValue<T>(string key, T defaultValue = default(T))
        {
            JToken value;
            if (!library.TryGetValue(key, out value))
                return defaultValue;
            return value.ToObject<T>(serializer);
        }

        public void SetValue<T>(string key, T value)
        {
            library[key] = value == null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
        }

        /// <summary>
        /// Also reads numbers kept as one string joined by '_', the form in which SaveGameManager
        /// stores a dialog path ("2_0_1") and reads it back with GetIntArray. Null when missing.
        /// </summary>
        public int[] GetIntArray(string key)
        {
            JToken value;
            if (!library.TryGetValue(key, out value))
                return null;
            if (value.Type != JTokenType.String)
                return value.ToObject<int[]>(serializer);
            string joined = (string)value;
            return joined.Length == 0 ? new int[0] : Array.ConvertAll(joined.Split('_'), int.Parse);
        }

        public void SetIntArray(string key, int[] value)
        {
            SetValue(key, value);
        }

        public void DeleteKey(string key)
        {
            library.Remove(key);
        }

        public void DeleteAll()
        {
            library.Clear();
        }
    }
}
