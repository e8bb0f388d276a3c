// Stand-in for the input-manager plug-in's inputs. ToString gives the form that Controls.save stores,
// and each FromString reads back its own form and nothing else (null otherwise).
using System;
using UnityEngine;

public abstract class CustomInput
{
    /// <summary>
    /// True in the frame the input went down.
    /// </summary>
    public abstract bool GetInputDown();

    public abstract override string ToString();
}

/// <summary>
/// A key, stored by its KeyCode name ("Space").
/// </summary>
public class KeyboardInput : CustomInput
{
    private readonly KeyCode key;

    public KeyboardInput(KeyCode key)
    {
        this.key = key;
    }

    public override bool GetInputDown()
    {
        return Input.GetKeyDown(key);
    }

    public override string ToString()
    {
        return key.ToString();
    }

    public static KeyboardInput FromString(string value)
    {
        if (!Enum.IsDefined(typeof(KeyCode), value))
            return null;
        return new KeyboardInput((KeyCode)Enum.Parse(typeof(KeyCode), value));
    }
}

/// <summary>
/// A mouse button, stored as "Mouse Button 1".
/// </summary>
public class MouseInput : CustomInput
{
    private const string Prefix = "Mouse Button ";

    private readonly int button;

    public MouseInput(int button)
    {
        this.button = button;
    }

    public override bool GetInputDown()
    {
        return Input.GetMouseButtonDown(button);
    }

    public override string ToString()
    {
        return Prefix + button;
    }

    public static MouseInput FromString(string value)
    {
        int button;
        if (!value.StartsWith(Prefix) || !int.TryParse(value.Substring(Prefix.Length), out button))
            return null;
        return new MouseInput(button);
    }
}

/// <summary>
/// A joystick button, stored as "Joystick 1 Button 3". No joystick is connected to this stand-in,
/// so it never goes down.
/// </summary>
public class JoystickInput : CustomInput
{
    private readonly int joystick;
    private readonly int button;

    public JoystickInput(int joystick, int button)
    {
        this.joystick = joystick;
        this.button = button;
    }

    public override bool GetInputDown()
    {
        return false;
    }

    public override string ToString()
    {
        return "Joystick " + joystick + " Button " + button;
    }

    public static JoystickInput FromString(string value)
    {
        string[] parts = value.Split(' ');
        int joystick, button;
        if (parts.Length != 4 || parts[0] != "Joystick" || parts[2] != "Button"
            || !int.TryParse(parts[1], out joystick) || !int.TryParse(parts[3], out button))
            return null;
        return new JoystickInput(joystick, button);
    }
}
