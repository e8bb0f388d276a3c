using UnityEngine;

/// <summary>
/// Shows Tooltip through MyToolTip while the pointer is over this object.
/// </summary>
public class ShowTooltip : MonoBehaviour
{
    public string Tooltip;

    private void OnHover(bool isOver)
    {
        if (isOver)
            MyToolTip.Show(Tooltip);
        else
            MyToolTip.Hide();
    }
}
