using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// The game's extension methods. Without a System.Random, RandomItem and the shuffles draw from
/// UnityEngine.Random, so seeding the engine's Random repeats them.
/// </summary>
public static class MyExtensions
{
    /// <summary>
    /// A random item, or the default value when there is none.
    /// </summary>
    public static T RandomItem<T>(this IEnumerable<T> source)
    {
        IList<T> list = source as IList<T> ?? source.ToList();
        return list.Count == 0 ? default(T) : list[UnityEngine.Random.Range(0, list.Count)];
    }

    public static T RandomItem<T>(this IEnumerable<T> source, System.Random random)
    {
        IList<T> list = source as IList<T> ?? source.ToList();
        return list.Count == 0 ? default(T) : list[random.Next(list.Count)];
    }

    /// <summary>
    /// Up to count items in random order, each at most once.
    /// </summary>
    public static IEnumerable<T> GetRandomXItems<T>(this IEnumerable<T> source, int count)
    {
        return source.ShuffleASync().Take(count);
    }

    /// <summary>
    /// A shuffled copy; the source is left as it is.
    /// </summary>
    public static IEnumerable<T> ShuffleASync<T>(this IEnumerable<T> source)
    {
        List<T> list = source.ToList();
        list.Shuffle();
        return list;
    }

    public static void Shuffle<T>(this IList<T> list)
    {
        list.ShuffleFirstX(list.Count);
    }

    /// <summary>
    /// Shuffles the first count items among themselves; the rest stay in place.
    /// </summary>
    public static void ShuffleFirstX<T>(this IList<T> list, int count)
    {
        for (int i = Math.Min(count, list.Count) - 1; i > 0; i--)
            Swap(list, i, UnityEngine.Random.Range(0, i + 1));
    }

    public static void Shuffle<T>(this IList<T> list, System.Random random)
    {
        for (int i = list.Count - 1; i > 0; i--)
            Swap(list, i, random.Next(i + 1));
    }

    static void Swap<T>(IList<T> list, int a, int b)
    {
        T item = list[a];
        list[a] = list[b];
        list[b] = item;
    }

    /// <summary>
    /// An int from min up to max - 1.
    /// </summary>
    public static int GetRandomRange(this System.Random random, int min, int max)
    {
        return random.Next(min, max);
    }

    /// <summary>
    /// A float from min up to, but not including, max.
    /// </summary>
    public static float GetRandomRange(this System.Random random, float min, float max)
    {
        return (float)random.NextDouble() * (max - min) + min;
    }

    /// <summary>
    /// The state of a generator made by SaveableRandom or RandomState.Restore.
    /// </summary>
    public static RandomState Save(this System.Random random)
    {
        return new RandomState(((SaveableRandom)random).State);
    }

    public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
    {
        TValue value;
        return dictionary.TryGetValue(key, out value) ? value : defaultValue;
    }

    /// <summary>
    /// Removes the key and returns its value, or the default value when the key is missing.
    /// </summary>
    public static TValue PopOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
    {
        TValue value = dictionary.GetOrDefault(key);
        dictionary.Remove(key);
        return value;
    }

    /// <summary>
    /// The first item with the highest value, or the default value when there is none.
    /// </summary>
    public static T MaxElement<T, TValue>(this IEnumerable<T> source, Func<T, TValue> selector)
    {
        return source.Any() ? source.MaxBy(selector) : default(T);
    }

    /// <summary>
    /// The first item with the lowest value, or the default value when there is none.
    /// </summary>
    public static T MinElement<T, TValue>(this IEnumerable<T> source, Func<T, TValue> selector)
    {
        return source.Any() ? source.MinBy(selector) : default(T);
    }

    public static bool CountAtLeast<T>(this IEnumerable<T> source, int count)
    {
        return source.Take(count).Count() >= count;
    }

    /// <summary>
    /// The product of the selected values (1 for no items).
    /// </summary>
    public static float Multipy<T>(this IEnumerable<T> source, Func<T, float> selector)
    {
        return source.Aggregate(1f, (product, item) => product * selector(item));
    }

    /// <summary>
    /// A new array with item added at the end; a null array counts as empty.
    /// </summary>
    public static T[] AddOneToArray<T>(this T[] array, T item)
    {
        T[] result = new T[array == null ? 1 : array.Length + 1];
        if (array != null)
            array.CopyTo(result, 0);
        result[result.Length - 1] = item;
        return result;
    }

    public static int IndexOf<T>(this T[] array, T item)
    {
        return Array.IndexOf(array, item);
    }

    /// <summary>
    /// The index of the first item that matches, or -1.
    /// </summary>
    public static int IndexOf<T>(this IEnumerable<T> source, Func<T, bool> match)
    {
        int index = 0;
        foreach (T item in source)
        {
            if (match(item))
                return index;
            index++;
        }
        return -1;
    }

    public static IEnumerable<T> Concat<T>(this IEnumerable<T> source, T item)
    {
        return Enumerable.Concat(source, new[] { item });
    }

    /// <summary>
    /// Like Enumerable.Except with one item: duplicates in the rest are dropped too.
    /// </summary>
    public static IEnumerable<T> Except<T>(this IEnumerable<T> source, T item)
    {
        return Enumerable.Except(source, new[] { item });
    }

    public static bool StartsWith(this string text, string value, bool ignoreCase)
    {
        return text.StartsWith(value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }

    /// <summary>
    /// "BazaarShopMerchant" becomes "Bazaar Shop Merchant".
    /// </summary>
    public static string SplitCamelCase(this string text)
    {
        return Regex.Replace(text, @"(?<=[\p{Ll}\d])(?=\p{Lu})|(?<=\p{Lu})(?=\p{Lu}\p{Ll})", " ");
    }

    /// <summary>
    /// The enum value's name, as Enum.ToString gives it.
    /// </summary>
    public static string ToStringFast(this Enum value)
    {
        return value.ToString();
    }

    /// <summary>
    /// The names from the root down to this transform, joined by "/".
    /// </summary>
    public static string GetPath(this Transform transform)
    {
        string path = transform.name;
        for (Transform parent = transform.parent; parent != null; parent = parent.parent)
            path = parent.name + "/" + path;
        return path;
    }
}
