// Stand-in for the ZKW crypto PlayerPrefs plug-in: string arrays kept in the engine's PlayerPrefs as
// JSON, not encrypted. Global, as StoryBuilderHandle uses it without importing the namespace below,
// which BattleUIManager and HistoryHandle import and never use.
using Newtonsoft.Json;
using UnityEngine;

public static class CryptoPlayerPrefsX
{
    public static bool SetStringArray(string key, string[] value)
    {
        PlayerPrefs.SetString(key, JsonConvert.SerializeObject(value));
        return true;
    }

    /// <summary>
    /// An empty array when nothing is stored under the key.
    /// </summary>
    public static string[] GetStringArray(string key)
    {
        if (!PlayerPrefs.HasKey(key))
            return new string[0];
        return JsonConvert.DeserializeObject<string[]>(PlayerPrefs.GetString(key));
    }
}

namespace ZKWCryptoPlayerPrefs
{
    internal class NamespaceMarker
    {
    }
}
