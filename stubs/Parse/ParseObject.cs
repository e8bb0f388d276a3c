// Stand-in for the Parse SDK's ParseObject, in place of the Parse server: SaveAsync appends the object
// as one JSON line to <persistentDataPath>/Parse/<className>.jsonl, where a report can be read back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;

namespace Parse
{
    public class ParseObject
    {
        private static readonly object sync = new object();

        private readonly string className;

        private readonly Dictionary<string, object> fields = new Dictionary<string, object>();

        public ParseObject(string className)
        {
            this.className = className;
        }

        public object this[string key]
        {
            set { fields[key] = value; }
        }

        /// <summary>
        /// Writes at once; a failure is carried by the returned task, as a failed save to the
        /// server would be.
        /// </summary>
        public Task SaveAsync()
        {
            try
            {
                string folder = Path.Combine(Application.persistentDataPath, "Parse");
                lock (sync)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(Path.Combine(folder, className + ".jsonl"), JsonConvert.SerializeObject(fields) + "\n");
                }
                return Task.CompletedTask;
            }
            catch (Exception e)
            {
                return Task.FromException(e);
            }
        }
    }
}
