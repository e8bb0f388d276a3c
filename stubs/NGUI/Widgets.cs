// Stand-in for the NGUI plug-in: widgets, buttons, inputs, sliders and tweens. Nothing is drawn;
// the values the code sets are kept (the host's `show` prints label texts).
using UnityEngine;

public class UIWidget : MonoBehaviour
{
    public Color color = Color.white;
    public int width = 100, height = 100;
}

public class UILabel : UIWidget
{
    public string text = "";
}

public class UIBasicSprite : UIWidget
{
    public enum Flip { Nothing, Horizontally }

    public Flip flip;
}

public class UI2DSprite : UIBasicSprite
{
    public Sprite sprite2D;
}

public class UISprite : UIBasicSprite
{
}

public class UITexture : UIBasicSprite
{
    public Texture mainTexture;
}

public class UIButtonColor : MonoBehaviour
{
    public Color defaultColor = Color.white;
    public bool isEnabled = true;
}

public class UIButton : UIButtonColor
{
    public Sprite normalSprite2D, hoverSprite2D, pressedSprite2D;
}

public class UIProgressBar : MonoBehaviour
{
    public float value = 1;
}

public class UISlider : UIProgressBar
{
}

/// <summary>The text the player typed (the host's `type` command sets value).</summary>
public class UIInput : MonoBehaviour
{
    public string value = "";

    public string text
    {
        get { return value; }
        set { this.value = value; }
    }
}

public class UICamera : MonoBehaviour
{
    public static GameObject selectedObject;
}

/// <summary>Nothing animates: playing a tween only enables it.</summary>
public class UITweener : MonoBehaviour
{
    public void PlayForward()
    {
        enabled = true;
    }

    public void PlayReverse()
    {
        enabled = true;
    }
}

public class TweenAlpha : UITweener
{
}

/// <summary>Receives the NGUI event messages (OnClick, OnHover) for its object.</summary>
public class UIEventListener : MonoBehaviour
{
    public delegate void VoidDelegate(GameObject go);
    public delegate void BoolDelegate(GameObject go, bool state);

    public VoidDelegate onClick;
    public BoolDelegate onHover;

    void OnClick()
    {
        if (onClick != null)
            onClick(gameObject);
    }

    void OnHover(bool isOver)
    {
        if (onHover != null)
            onHover(gameObject, isOver);
    }

    /// <summary>The same listener for the same object.</summary>
    public static UIEventListener Get(GameObject go)
    {
        return go.GetComponent<UIEventListener>() ?? go.AddComponent<UIEventListener>();
    }
}

/// <summary>There is no sound device: nothing plays.</summary>
public static class NGUITools
{
    public static void PlaySound(AudioClip clip)
    {
    }

    public static void PlaySoundWithRandomPitch(AudioClip clip, float volume)
    {
    }
}

// Imported only; the internal marker makes the namespace exist in this assembly.
namespace AnimationOrTween
{
    internal class NamespaceMarker
    {
    }
}
