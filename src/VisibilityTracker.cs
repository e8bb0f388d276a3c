using UnityEngine;

/// <summary>
/// Whether a camera sees this object's renderer: isVisible, and events when that changes (with the
/// new value, or as Visible / Invisible).
/// </summary>
public class VisibilityTracker : MonoBehaviour
{
    public bool isVisible;

    public event EventManager.EventHandlerWithBool VisibilityChanged;
    public event EventManager.EventHandler Visible;
    public event EventManager.EventHandler Invisible;

    private void OnBecameVisible()
    {
        SetVisible(true);
    }

    private void OnBecameInvisible()
    {
        SetVisible(false);
    }

    private void SetVisible(bool visible)
    {
        isVisible = visible;
        if (VisibilityChanged != null)
            VisibilityChanged(visible);
        var handler = visible ? Visible : Invisible;
        if (handler != null)
            handler();
    }
}
