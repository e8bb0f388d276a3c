// Stand-in for the Unity engine: the player loop. Holds the scene's objects, calls the messages by
// reflection (private ones too), runs frames (Start, FixedUpdate, collisions, Update, Invoke, coroutines,
// LateUpdate, end of frame, Destroy, scene loads) and builds scenes through the host's builders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal class Invocation
        {
            public MonoBehaviour target;
            public string method;
            public float at, repeat;
        }

        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<AsyncOperation> loads = new List<AsyncOperation>();
        internal static readonly List<KeyValuePair<string, Action>> scenes = new List<KeyValuePair<string, Action>>();
        internal static int makingAssets;
        // The components added while a scene is built; their Awake waits for the whole scene.
        internal static List<Component> building;
        internal static bool quitRequested;

        static readonly Dictionary<(Type, string, bool), MethodInfo> methods = new Dictionary<(Type, string, bool), MethodInfo>();

        internal static void Reset()
        {
            foreach (var g in objects)
                g.destroyed = true;
            foreach (var c in components)
                c.destroyed = true;
            objects.Clear();
            components.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroyQueue.Clear();
            loads.Clear();
            building = null;
            makingAssets = 0;
            quitRequested = false;
            Collisions.Reset();
        }

        #region Messages

        static MethodInfo Find(Type type, string name, bool hasArg)
        {
            var key = (type, name, hasArg);
            MethodInfo m;
            if (methods.TryGetValue(key, out m))
                return m;
            for (var t = type; m == null && t != typeof(Component) && t != null; t = t.BaseType)
            {
                var found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(x => x.Name == name && x.GetParameters().Length <= 1).OrderBy(x => x.GetParameters().Length == (hasArg ? 1 : 0) ? 0 : 1);
                m = found.FirstOrDefault();
            }
            return methods[key] = m;
        }

        /// <summary>Calls a message if the component has it; an exception is logged, as Unity does.</summary>
        internal static bool Send(Component c, string name, object arg = null, bool hasArg = false)
        {
            var m = Find(c.GetType(), name, hasArg);
            if (m == null)
                return false;
            var ps = m.GetParameters();
            object[] args = ps.Length == 0 ? null : new[] { hasArg ? arg : (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) };
            try
            {
                var routine = m.Invoke(c, args) as IEnumerator;
                if (routine != null && c is MonoBehaviour)
                    ((MonoBehaviour)c).StartCoroutine(routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
            return true;
        }

        internal static bool Live(Component c)
        {
            var b = c as Behaviour;
            return !c.destroyed && c.awoken && c.go.activeInHierarchy && (b == null || b.enabled);
        }

        /// <summary>Awake, then OnEnable if still live, on a component not yet awake whose object is active.</summary>
        static void Awake(Component c)
        {
            if (c.awoken || c.destroyed || !c.go.activeInHierarchy)
                return;
            c.awoken = true;
            Send(c, "Awake");
            if (Live(c))
                Send(c, "OnEnable");
        }

        internal static void EnabledChanged(Behaviour b)
        {
            if (b.awoken && building == null && !b.go.isAsset && b.go.activeInHierarchy)
                Send(b, b.enabled ? "OnEnable" : "OnDisable");
        }

        /// <summary>Runs Awake/OnEnable or OnDisable (and stops coroutines) below a changed object.</summary>
        internal static void ActiveChanged(GameObject go, bool nowActive)
        {
            if (go.isAsset || building != null)
                return;
            foreach (var c in go.components.ToArray())
            {
                if (c.destroyed || go.activeInHierarchy != nowActive)
                    continue;
                var b = c as Behaviour;
                if (nowActive && !c.awoken)
                    Awake(c);
                else if (c.awoken && (b == null || b.enabled))
                    Send(c, nowActive ? "OnEnable" : "OnDisable");
                if (!nowActive)
                    StopCoroutines(c);
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.go.activeSelfField)
                    ActiveChanged(child.go, nowActive);
        }

        #endregion

        #region Components and clones

        internal static Component AddComponent(GameObject go, Type type)
        {
            Component c;
            if (type == typeof(Transform))
                return go.transform;
            if (type == typeof(RectTransform))
            {
                if (go.transform is RectTransform)
                    return go.transform;
                c = ReplaceTransform(go);
            }
            else
            {
                c = (Component)Activator.CreateInstance(type, true);
                c.go = go;
                go.components.Add(c);
                if (!go.isAsset)
                    components.Add(c);
            }
            if (building != null || makingAssets > 0)
                SceneData.ApplyData(c);
            if (go.isAsset)
                return c;
            if (building != null)
                building.Add(c);
            else
                Awake(c);
            return c;
        }

        static RectTransform ReplaceTransform(GameObject go)
        {
            var old = go.transform;
            var rt = new RectTransform { go = go, localPosition = old.localPosition, localRotation = old.localRotation, localScale = old.localScale, awoken = old.awoken };
            rt.parentField = old.parentField;
            if (old.parentField != null)
                old.parentField.children[old.parentField.children.IndexOf(old)] = rt;
            rt.children.AddRange(old.children);
            rt.children.ForEach(t => t.parentField = rt);
            go.components[0] = rt;
            int i = components.IndexOf(old);
            if (i >= 0)
                components[i] = rt;
            return rt;
        }

        /// <summary>Copies a GameObject (or a component's GameObject) with its children and components.</summary>
        internal static Object Clone(Object original)
        {
            var src = original as GameObject ?? (original is Component ? ((Component)original).go : null);
            if (src == null)
                return original.MemberwiseCopy();
            var map = new Dictionary<Object, Object>();
            var copy = CloneTree(src, map);
            copy.name = src.name + "(Clone)";
            foreach (var pair in map)
                if (pair.Key is Component && !(pair.Key is Transform))
                    SceneData.CopyFields(pair.Key, pair.Value, map);
            var added = map.Values.OfType<Component>().ToList();
            if (building != null)
                building.AddRange(added);
            else if (!copy.isAsset)
                added.ForEach(Awake);
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var g = new GameObject(src.name) { tag = src.tag, layer = src.layer, isStatic = src.isStatic };
            g.activeSelfField = src.activeSelfField;
            map[src] = g;
            var t = src.transform is RectTransform ? ReplaceTransform(g) : g.transform;
            t.localPosition = src.transform.localPosition;
            t.localRotation = src.transform.localRotation;
            t.localScale = src.transform.localScale;
            foreach (var c in src.components)
            {
                if (c is Transform)
                {
                    map[c] = t;
                    continue;
                }
                var c2 = (Component)Activator.CreateInstance(c.GetType(), true);
                c2.go = g;
                g.components.Add(c2);
                if (!g.isAsset)
                    components.Add(c2);
                map[c] = c2;
            }
            if (src.transform is RectTransform)
                SceneData.CopyFields(src.transform, t, map);
            foreach (var child in src.transform.children)
                CloneTree(child.go, map).transform.SetParent(t, false);
            return g;
        }

        #endregion

        #region Scenes

        internal static GameObject Root(GameObject g)
        {
            return g.transform.parent == null ? g : Root(g.transform.parent.gameObject);
        }

        /// <summary>Builds a scene: the builder adds objects; then the blank references are filled
        /// and Awake/OnEnable run on the whole scene.</summary>
        internal static void Build(Action builder)
        {
            var list = building = new List<Component>();
            try
            {
                builder();
                SceneData.FillBlanks(list);
            }
            finally
            {
                building = null;
            }
            list.ForEach(Awake);
        }

        internal static void RequestLoad(string name, AsyncOperation op)
        {
            if (!scenes.Any(s => s.Key == name))
            {
                Debug.LogError("Scene '" + name + "' cannot be loaded: the host has no builder for it.");
                return;
            }
            op.scene = name;
            loads.Add(op);
        }

        internal static void LoadNow(string name)
        {
            foreach (var g in objects.ToArray())
                if (g.transform.parent == null && !g.persistent)
                    DestroyNow(g);
            Application.loadedLevelName = name;
            int index = scenes.FindIndex(s => s.Key == name);
            Build(scenes[index].Value);
            foreach (var c in components.ToArray())
                if (Live(c))
                    Send(c, "OnLevelWasLoaded", index, true);
        }

        #endregion

        #region The frame

        internal static void Frame()
        {
            Time.Advance();
            Input.BeginFrame();
            foreach (var c in components.ToArray())
                if (!c.started && Live(c))
                {
                    c.started = true;
                    Send(c, "Start");
                }
            // FixedUpdate and the collision step after it run exactly once per frame here, whereas
            // Unity runs them zero or more times per frame to keep to its fixed timestep.
            Each("FixedUpdate");
            Collisions.Step();
            Each("Update");
            RunInvokes();
            RunCoroutines(false);
            Each("LateUpdate");
            RunCoroutines(true);
            while (destroyQueue.Count > 0)
            {
                var list = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in list)
                    DestroyNow(o);
            }
            // A requested load finishes at the end of the frame that queued it, as soon as
            // activation is allowed, whereas Unity loads the scene over as many frames as loading
            // takes.
            foreach (var op in loads.ToArray())
            {
                op.progress = 0.9f;
                if (!op.allowSceneActivation)
                    continue;
                loads.Remove(op);
                LoadNow(op.scene);
                op.progress = 1;
                op.isDone = true;
            }
        }

        static void Each(string message)
        {
            foreach (var c in components.ToArray())
                if (c.started && Live(c))
                    Send(c, message);
        }

        static void RunInvokes()
        {
            foreach (var inv in invokes.OrderBy(i => i.at).ToArray())
            {
                if (!invokes.Contains(inv) || Time.time < inv.at)
                    continue;
                if (inv.repeat > 0)
                    inv.at += inv.repeat;
                else
                    invokes.Remove(inv);
                if (inv.target.destroyed)
                    invokes.Remove(inv);
                else if (!Send(inv.target, inv.method))
                    Debug.LogError("Trying to Invoke method: " + inv.target.GetType().Name + "." + inv.method + " couldn't be called.");
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in coroutines.ToArray())
            {
                if (co.done || endOfFrame != co.wait is WaitForEndOfFrame || (!endOfFrame && co.frame >= Time.frameCount))
                    continue;
                var child = co.wait as Coroutine;
                var op = co.wait as AsyncOperation;
                if ((co.wait is WaitForSeconds && Time.time < co.until) || (child != null && !child.done) || (op != null && !op.isDone))
                    continue;
                Step(co);
            }
        }

        /// <summary>Resumes a coroutine until its next yield, and notes what it waits for.</summary>
        internal static void Step(Coroutine co)
        {
            while (true)
            {
                bool more;
                try
                {
                    more = co.routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                }
                if (co.done)
                    return;
                if (!more)
                {
                    Stop(co);
                    foreach (var waiter in coroutines.Where(x => x.wait == co).ToArray())
                        Step(waiter);
                    return;
                }
                var y = co.routine.Current;
                if (y is Coroutine && ((Coroutine)y).done)
                    continue;
                co.wait = y;
                co.frame = Time.frameCount;
                co.until = y is WaitForSeconds ? Time.time + ((WaitForSeconds)y).seconds : 0;
                return;
            }
        }

        internal static void Stop(Coroutine co)
        {
            co.done = true;
            coroutines.Remove(co);
        }

        internal static void StopCoroutines(Component owner)
        {
            foreach (var co in coroutines.ToArray())
                if (co.owner == owner)
                    Stop(co);
        }

        internal static void DestroyNow(Object o)
        {
            if (o.destroyed)
                return;
            var g = o as GameObject;
            var c = o as Component;
            if (g != null)
            {
                bool active = g.activeInHierarchy;
                foreach (var x in g.components.ToArray())
                    DestroyComponent(x, active);
                foreach (var child in g.transform.children.ToArray())
                    DestroyNow(child.go);
                if (g.transform.parentField != null)
                    g.transform.parentField.children.Remove(g.transform);
                g.destroyed = true;
                objects.Remove(g);
            }
            else if (c is Transform)
                Debug.LogError("Destroying the transform component is not allowed.");
            else if (c != null)
            {
                DestroyComponent(c, c.go.activeInHierarchy);
                c.go.components.Remove(c);
            }
            else
                o.destroyed = true;
        }

        static void DestroyComponent(Component c, bool active)
        {
            var b = c as Behaviour;
            if (c.awoken && active && (b == null || b.enabled))
                Send(c, "OnDisable");
            if (c.awoken)
                Send(c, "OnDestroy");
            c.destroyed = true;
            components.Remove(c);
            StopCoroutines(c);
            invokes.RemoveAll(i => i.target == c);
        }

        #endregion
    }
}
