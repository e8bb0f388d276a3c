// Stand-in for the input-manager plug-in Controls.cs uses: named key bindings, read through the
// engine's Input. Axis is only a field type of Controls.Axes.
using System.Collections.Generic;
using UnityEngine;

public static class InputControl
{
    private static List<KeyMapping> keys = new List<KeyMapping>();

    /// <summary>
    /// A name already set is bound again, and its mapping is returned.
    /// </summary>
    public static KeyMapping setKey(string name, KeyCode primary)
    {
        KeyMapping mapping = keys.Find(x => x.name == name);
        if (mapping == null)
        {
            mapping = new KeyMapping(name);
            keys.Add(mapping);
        }
        mapping.primaryInput = new KeyboardInput(primary);
        return mapping;
    }

    public static List<KeyMapping> getKeysList()
    {
        return keys;
    }

    /// <summary>
    /// The bindings carry no modifier keys, so exactKeyModifiers has nothing to match.
    /// </summary>
    public static bool GetButtonDown(KeyMapping key, bool exactKeyModifiers = false)
    {
        return key.primaryInput != null && key.primaryInput.GetInputDown();
    }
}

public class KeyMapping
{
    public readonly string name;

    public CustomInput primaryInput;

    public KeyMapping(string name)
    {
        this.name = name;
    }
}

public class Axis
{
}
