/*
 * One upgrade slot: SetUp fills its text and price and shows exactly one of three states, owned,
 * unaffordable or buyable; clicks run the callback given to SetUp and hover toggles a highlight
 * sprite.
 */
using UnityEngine;
using System;

public class UpgradeButtonHandle : MonoBehaviour {
    public UILabel Description;
    public UILabel PriceLabel;
    public UILabel InsufPriceLabel;
    public BoxCollider2D Button;
    public GameObject CurrentFolder;
    public GameObject SelectFolder;
    public GameObject InsufficientFolder;
    public UI2DSprite SelectHover;
    /// <summary>
    /// Replaced on each SetUp; null for placeholder slots, so their clicks do nothing.
    /// </summary>
    System.Action cb;


    void Start() {
        UIEventListener.Get(Button.gameObject).onClick += DialogClicked;
        UIEventListener.Get(Button.gameObject).onHover += DialogHover;
    }

    public void SetUp(string Text, bool isSelected, Action callback = null) {
        cb = callback;
        Description.text = Text;
        int price = GameSettings.Instance.UpgradeCost;
        PriceLabel.text = price.ToString();
        InsufPriceLabel.text = price.ToString();
        // Owned takes priority over price; e.g. with UpgradeCost 50 and Frag 30 an unowned slot
        // shows the insufficient state and its click collider is disabled.
        if (isSelected) {
            CurrentFolder.SetActive(true);
            SelectFolder.SetActive(false);
            InsufficientFolder.SetActive(false);
            Button.enabled = true;
        } else if (price > PartyManager.Instance.Frag) {
            CurrentFolder.SetActive(false);
            SelectFolder.SetActive(false);
            InsufficientFolder.SetActive(true);
            Button.enabled = false;
        } else {
            CurrentFolder.SetActive(false);
            SelectFolder.SetActive(true);
            InsufficientFolder.SetActive(false);
            Button.enabled = true;
        }
    }

    void DialogClicked(GameObject go) {
        if (cb != null)
            cb();
    }

    void DialogHover(GameObject go, bool state) {
        SelectHover.enabled = state;
    }
}
