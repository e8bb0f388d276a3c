// Stand-in for the NGUI plug-in: Localization, read from Resources/Localization.txt, one `key,text`
// line each (`\n` in the text is a line break). A missing key returns the key.
using System.Collections.Generic;
using UnityEngine;

public static class Localization
{
    static Dictionary<string, string[]> mDictionary;

    public static Dictionary<string, string[]> dictionary
    {
        get
        {
            if (mDictionary == null)
                mDictionary = Load();
            return mDictionary;
        }
    }

    static Dictionary<string, string[]> Load()
    {
        var d = new Dictionary<string, string[]>();
        var asset = Resources.Load<TextAsset>("Localization");
        if (asset != null)
            foreach (var line in asset.text.Split('\n'))
            {
                int comma = line.IndexOf(',');
                if (comma > 0)
                    d[line.Substring(0, comma)] = new[] { line.Substring(comma + 1).TrimEnd('\r').Replace("\\n", "\n") };
            }
        return d;
    }

    public static string Get(string key)
    {
        string[] values;
        return key != null && dictionary.TryGetValue(key, out values) ? values[0] : key;
    }

    public static string Format(string key, params object[] parameters)
    {
        return string.Format(Get(key), parameters);
    }
}
