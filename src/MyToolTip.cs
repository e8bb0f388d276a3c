using UnityEngine;

/// <summary>
/// The one tooltip box of a scene, shown at the pointer. It hides when told to, or when the pointer
/// moves away from where it was shown.
/// </summary>
public class MyToolTip : Singleton<MyToolTip>
{
    /// <summary>
    /// How far (in pixels) the pointer may move before the tooltip hides.
    /// </summary>
    private const float HideDistance = 20f;
    private const float Offset = 30f;

    public GameObject Box;
    public UILabel Label;

    private Vector3 shownAt;

    /// <summary>
    /// above puts the box over the pointer (for buttons at the bottom of the screen), else under it.
    /// </summary>
    public static void Show(string text, bool above = false)
    {
        var tip = Instance;
        tip.Label.text = text;
        tip.shownAt = Input.mousePosition;
        tip.Box.transform.position = tip.shownAt + new Vector3(0, above ? Offset : -Offset);
        tip.Box.SetActive(true);
    }

    public static void Hide()
    {
        Instance.Box.SetActive(false);
    }

    private void Update()
    {
        if (Box.activeSelf && (Input.mousePosition - shownAt).sqrMagnitude > HideDistance * HideDistance)
            Hide();
    }
}
