using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Pools of copies, one per prefab. Spawn reuses a recycled copy of the prefab (it comes back as a
/// fresh copy would: no parent, the prefab's position, rotation and scale) or clones a new one into
/// the scene, and activates it. Recycle deactivates a spawned copy, takes it from its parent and gives
/// it back to its pool; an object that was not spawned is destroyed.
/// </summary>
public static class ObjectPoolExtensions
{
    static readonly Dictionary<Object, List<GameObject>> pools = new Dictionary<Object, List<GameObject>>();
    static readonly Dictionary<GameObject, Object> spawnedFrom = new Dictionary<GameObject, Object>();

    public static void CreatePool<T>(this T prefab) where T : Component
    {
        if (!pools.ContainsKey(prefab))
            pools.Add(prefab, new List<GameObject>());
    }

    public static T Spawn<T>(this T prefab) where T : Component
    {
        prefab.CreatePool();
        var pool = pools[prefab];
        // Copies destroyed with their scene are dropped.
        pool.RemoveAll(x => x == null);
        T copy;
        if (pool.Count == 0)
        {
            copy = Object.Instantiate(prefab);
            spawnedFrom[copy.gameObject] = prefab;
        }
        else
        {
            copy = pool[pool.Count - 1].GetComponent<T>();
            pool.RemoveAt(pool.Count - 1);
            var t = copy.transform;
            t.SetParent(null, false);
            t.localPosition = prefab.transform.localPosition;
            t.localRotation = prefab.transform.localRotation;
            t.localScale = prefab.transform.localScale;
        }
        copy.gameObject.SetActive(true);
        return copy;
    }

    public static T Spawn<T>(this T prefab, Vector3 position) where T : Component
    {
        var copy = prefab.Spawn();
        copy.transform.position = position;
        return copy;
    }

    public static void Recycle<T>(this T obj) where T : Component
    {
        Object prefab;
        if (!spawnedFrom.TryGetValue(obj.gameObject, out prefab))
        {
            Object.Destroy(obj.gameObject);
            return;
        }
        obj.gameObject.SetActive(false);
        // Back in the pool it belongs to no parent, so the scene no longer finds it there.
        obj.transform.SetParent(null, false);
        if (!pools[prefab].Contains(obj.gameObject))
            pools[prefab].Add(obj.gameObject);
    }
}
