using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Typed helpers over System.Enum for the enum T.
/// </summary>
public static class Enum<T> where T : struct
{
    public static bool TryParse(string value, out T result, bool ignoreCase = false)
    {
        return System.Enum.TryParse(value, ignoreCase, out result);
    }

    /// <summary>
    /// Throws when value cannot be parsed, unless throwOnError is false; then it gives the default
    /// value.
    /// </summary>
    public static T Parse(string value, bool ignoreCase = false, bool throwOnError = true)
    {
        T result;
        if (TryParse(value, out result, ignoreCase) || !throwOnError)
            return result;
        return (T)System.Enum.Parse(typeof(T), value, ignoreCase);
    }

    /// <summary>
    /// Whether value is one of the names of T.
    /// </summary>
    public static bool CheckIfExists(string value, bool ignoreCase = false)
    {
        return System.Enum.GetNames(typeof(T)).Any(x => string.Equals(x, value, ignoreCase ? System.StringComparison.OrdinalIgnoreCase : System.StringComparison.Ordinal));
    }

    /// <summary>
    /// The names of T in the order of their values.
    /// </summary>
    public static IEnumerable<string> GetStringList()
    {
        return System.Enum.GetNames(typeof(T));
    }

    public static string ToString(T value)
    {
        return value.ToString();
    }
}
