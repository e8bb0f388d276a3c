// Stand-in for the Unity engine's serialization: what a scene or prefab file would hold for a
// component. Inspector data comes from Resources/Data/<Type>.json, prefabs from Resources/<path>.json;
// a string where a field holds a UnityEngine.Object names a Resources path ("/Child/Path" in a prefab:
// its own object there, "/" its root). Still-empty references get blank objects, and empty strings,
// lists, arrays and [Serializable] objects as Unity's serializer makes them, except those the data
// sets to null. An abstract-typed member names its class in "$type" ("HealEffect, Game").
// Instantiate copies the serialized fields the same way.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;

namespace UnityEngine
{
    internal static class SceneData
    {
        const int MaxBlankDepth = 3;

        internal static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            ContractResolver = new Resolver(),
            Converters = { new ObjectConverter(), new StringEnumConverter() },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Formatting = Formatting.Indented,
            TypeNameHandling = TypeNameHandling.Auto,
        };

        // The reference fields a component's data sets to null: they stay empty, as in a prefab file.
        static readonly ConditionalWeakTable<object, HashSet<string>> keptNull = new ConditionalWeakTable<object, HashSet<string>>();

        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        static string DataFile(Type type)
        {
            return Path.Combine(EngineHost.ResourcesFolder, "Data", type.Name + ".json");
        }

        internal static void ApplyData(Component c)
        {
            var file = DataFile(c.GetType());
            if (File.Exists(file))
                Populate(c, File.ReadAllText(file));
        }

        internal static void Populate(object target, string json)
        {
            foreach (var p in JObject.Parse(json).Properties().Where(p => p.Value.Type == JTokenType.Null))
                keptNull.GetOrCreateValue(target).Add(p.Name);
            JsonConvert.PopulateObject(json, target, Settings);
        }

        internal static void Save(Component c)
        {
            var serializer = JsonSerializer.Create(Settings);
            var contract = (JsonObjectContract)serializer.ContractResolver.ResolveContract(c.GetType());
            var data = new JObject();
            foreach (var p in contract.Properties.Where(p => !p.Ignored && p.Readable && p.Writable))
            {
                var value = p.ValueProvider.GetValue(c);
                // A scene object or a blank is not an asset: the scene gives it again, as its file keeps it.
                if (value is Object && (Object)value != null && AssetPath((Object)value) == null)
                    continue;
                data[p.PropertyName] = value == null ? JValue.CreateNull() : JToken.FromObject(value, serializer);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(DataFile(c.GetType())));
            File.WriteAllText(DataFile(c.GetType()), data.ToString());
        }

        /// <summary>The Resources path of an asset (or of the prefab a component belongs to); null for the rest.</summary>
        static string AssetPath(Object o)
        {
            return o is Component ? ((Component)o).go.resourcePath : o.resourcePath;
        }

        /// <summary>Builds a prefab asset from `{ "name", "tag", "active", "components": { "Type": { fields } }, "children": [...] }`.</summary>
        internal static GameObject BuildPrefab(JObject json)
        {
            Engine.makingAssets++;
            try
            {
                var added = new List<Component>();
                var inner = new List<Action<GameObject>>();
                var root = BuildObject(json, null, added, inner);
                foreach (var set in inner)
                    set(root);
                FillBlanks(added);
                return root;
            }
            finally
            {
                Engine.makingAssets--;
            }
        }

        static GameObject BuildObject(JObject json, Transform parent, List<Component> added, List<Action<GameObject>> inner)
        {
            var go = new GameObject((string)json["name"] ?? "Prefab");
            go.transform.SetParent(parent, false);
            go.activeSelfField = (bool?)json["active"] ?? true;
            go.tag = (string)json["tag"] ?? go.tag;
            var comps = json["components"] as JObject;
            if (comps != null)
                foreach (var entry in comps.Properties())
                {
                    var c = go.AddComponent(FindType(entry.Name));
                    var fields = (JObject)entry.Value;
                    foreach (var p in fields.Properties().Where(p => p.Value.Type == JTokenType.String && ((string)p.Value).StartsWith("/")).ToList())
                    {
                        p.Remove();
                        var f = c.GetType().GetField(p.Name);
                        var path = ((string)p.Value).Substring(1);
                        inner.Add(root =>
                        {
                            var t = path == "" ? root.transform : root.transform.Find(path);
                            f.SetValue(c, f.FieldType == typeof(GameObject) ? (object)t.gameObject : t.gameObject.components.FirstOrDefault(f.FieldType.IsInstanceOfType));
                        });
                    }
                    Populate(c, fields.ToString());
                    added.Add(c);
                }
            var children = json["children"] as JArray;
            if (children != null)
                foreach (JObject child in children)
                    BuildObject(child, go.transform, added, inner);
            return go;
        }

        internal static Type FindType(string name)
        {
            Type t;
            if (!types.TryGetValue(name, out t))
                types[name] = t = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes())
                    .FirstOrDefault(x => (x.Name == name || x.FullName == name) && typeof(Component).IsAssignableFrom(x));
            if (t == null)
                throw new ArgumentException("No component type named " + name);
            return t;
        }

        /// <summary>The fields Unity would serialize: public or [SerializeField], not delegates.</summary>
        static IEnumerable<FieldInfo> SerializedFields(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly && !typeof(Delegate).IsAssignableFrom(f.FieldType))
                        yield return f;
        }

        /// <summary>Fills each still-null reference field of the listed components (and of the blank
        /// components this makes, down to a few levels, never a type again within its own chain).</summary>
        internal static void FillBlanks(List<Component> list)
        {
            var chains = new Dictionary<Component, Type[]>();
            for (int i = 0; i < list.Count; i++)
            {
                var c = list[i];
                Type[] chain;
                if (!chains.TryGetValue(c, out chain))
                    chain = new[] { c.GetType() };
                if (chain.Length > MaxBlankDepth)
                    continue;
                HashSet<string> nulls;
                keptNull.TryGetValue(c, out nulls);
                FillEmpty(c, 0, nulls);
                foreach (var f in SerializedFields(c.GetType()))
                {
                    var type = f.FieldType;
                    if (!typeof(Object).IsAssignableFrom(type) || type.IsAbstract || f.IsDefined(typeof(HideInInspector)) || (Object)f.GetValue(c) != null || chain.Contains(type)
                        || (nulls != null && nulls.Contains(f.Name)))
                        continue;
                    Object blank;
                    if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
                    {
                        var child = new GameObject(f.Name);
                        child.transform.SetParent(c.transform, false);
                        if (type == typeof(GameObject))
                            blank = child;
                        else
                        {
                            int before = list.Count;
                            var added = child.AddComponent(type);
                            blank = added;
                            if (list.Count == before)
                                list.Add(added);
                            chains[added] = chain.Concat(new[] { type }).ToArray();
                        }
                    }
                    else
                    {
                        blank = (Object)Activator.CreateInstance(type, true);
                        blank.name = f.Name;
                    }
                    f.SetValue(c, blank);
                }
            }
        }

        /// <summary>As Unity's serializer leaves them, null serialized fields that are not references get
        /// a value: "" for a string, an empty list or array, a new [Serializable] object of the game's
        /// (its own fields filled the same way).</summary>
        static void FillEmpty(object target, int depth, HashSet<string> nulls = null)
        {
            foreach (var f in SerializedFields(target.GetType()))
            {
                var type = f.FieldType;
                if (typeof(Object).IsAssignableFrom(type) || f.GetValue(target) != null || (nulls != null && nulls.Contains(f.Name)))
                    continue;
                object value = null;
                if (type == typeof(string))
                    value = "";
                else if (type.IsArray)
                    value = Array.CreateInstance(type.GetElementType(), 0);
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                    value = Activator.CreateInstance(type);
                else if (depth < MaxBlankDepth && type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false)
                    && (type.Namespace == null || !type.Namespace.StartsWith("System")) && type.GetConstructor(Type.EmptyTypes) != null)
                {
                    value = Activator.CreateInstance(type);
                    FillEmpty(value, depth + 1);
                }
                if (value != null)
                    f.SetValue(target, value);
            }
        }

        /// <summary>Copies the serialized fields of a component to its clone, deep for lists,
        /// arrays and serializable classes; references into the cloned tree point at the clones.</summary>
        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (var f in SerializedFields(src.GetType()))
                f.SetValue(dst, CopyValue(f.GetValue(src), map, depth));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            var type = value == null ? null : value.GetType();
            if (value == null || type.IsPrimitive || type.IsEnum || value is string || depth > 8)
                return value;
            if (value is Object)
            {
                Object clone;
                return map.TryGetValue((Object)value, out clone) ? clone : value;
            }
            if (value is Array)
            {
                var array = (Array)((Array)value).Clone();
                for (int i = 0; i < array.Length; i++)
                    array.SetValue(CopyValue(array.GetValue(i), map, depth + 1), i);
                return array;
            }
            if (type.IsGenericType && (value is IList || value is IDictionary))
            {
                var copy = Activator.CreateInstance(type);
                if (value is IList)
                    foreach (var item in (IList)value)
                        ((IList)copy).Add(CopyValue(item, map, depth + 1));
                else
                    foreach (DictionaryEntry e in (IDictionary)value)
                        ((IDictionary)copy).Add(e.Key, CopyValue(e.Value, map, depth + 1));
                return copy;
            }
            if (type.IsValueType || !type.IsDefined(typeof(SerializableAttribute), false) || type.GetConstructor(Type.EmptyTypes) == null)
                return value;
            var obj = Activator.CreateInstance(type);
            CopyFields(value, obj, map, depth + 1);
            return obj;
        }

        /// <summary>Inspector members: as Json.NET sees them, less the engine's own (name, tag, ...) but
        /// a Behaviour's enabled.</summary>
        class Resolver : DefaultContractResolver
        {
            static readonly Type[] EngineTypes = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform) };

            protected override List<MemberInfo> GetSerializableMembers(Type objectType)
            {
                // A Behaviour's enabled flag is kept, as a scene or prefab file keeps it.
                return base.GetSerializableMembers(objectType).Where(m => !EngineTypes.Contains(m.DeclaringType) || m.Name == "enabled").ToList();
            }

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                var p = base.CreateProperty(member, memberSerialization);
                // A list in data is the whole list, as an array is: it replaces the one there, it is not added to.
                if (typeof(IList).IsAssignableFrom(p.PropertyType) && !p.PropertyType.IsArray)
                    p.ObjectCreationHandling = ObjectCreationHandling.Replace;
                return p;
            }
        }

        /// <summary>A UnityEngine.Object in data is its Resources path.</summary>
        class ObjectConverter : JsonConverter
        {
            public override bool CanConvert(Type objectType)
            {
                return typeof(Object).IsAssignableFrom(objectType);
            }

            public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
            {
                var token = JToken.Load(reader);
                var path = token.Type == JTokenType.String ? (string)token : null;
                if (string.IsNullOrEmpty(path))
                    return null;
                return Resources.Load(path, objectType);
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
            {
                writer.WriteValue(AssetPath((Object)value));
            }
        }
    }
}
