using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The drop-down grid of the hero pick panels: one button per item, in rows of the given width.
/// Locked and disabled items are greyed and cannot be picked; picking an item closes the menu and
/// hands it to the caller.
/// </summary>
public class CharacterClassSelectionController : MonoBehaviour
{
    /// <summary>
    /// An item of the menu; obj is what it stands for (a class number, a weapon, a power, a trinket).
    /// </summary>
    public struct ItemHolder
    {
        public Sprite Icon;
        public bool disabled;
        public bool locked;
        public object obj;
        public string toolTip;
    }

    /// <summary>
    /// Set for the session by the unlock-all button: nothing is locked.
    /// </summary>
    public static bool AllOpen;

    public UI2DSprite ItemPref;
    public float ItemSpace = 40f;
    public Color GreyedColor = new Color(0.5f, 0.5f, 0.5f);

    private readonly List<UI2DSprite> items = new List<UI2DSprite>();

    public void SelectAnItem(ItemHolder[] list, int rowLength, Vector3 pos, Action<ItemHolder> onPick)
    {
        CloseMenu();
        gameObject.SetActive(true);
        transform.localPosition = pos;
        for (int i = 0; i < list.Length; i++)
        {
            var item = list[i];
            UI2DSprite button = ItemPref.Spawn();
            button.transform.SetParent(transform, false);
            button.transform.localPosition = new Vector3(i % rowLength * ItemSpace, -(i / rowLength) * ItemSpace);
            button.name = "Item" + i;
            button.sprite2D = item.Icon;
            button.color = item.locked || item.disabled ? GreyedColor : Color.white;
            // Assigned, not added: a recycled button must not keep its last menu's handlers.
            UIEventListener.Get(button.gameObject).onHover = (go, isOver) =>
            {
                if (isOver)
                    MyToolTip.Show(item.toolTip);
            };
            UIEventListener.Get(button.gameObject).onClick = go =>
            {
                if (item.locked || item.disabled)
                    return;
                CloseMenu();
                onPick(item);
            };
            items.Add(button);
        }
    }

    public void CloseMenu()
    {
        foreach (var button in items)
        {
            button.Recycle();
        }
        items.Clear();
        gameObject.SetActive(false);
    }
}
