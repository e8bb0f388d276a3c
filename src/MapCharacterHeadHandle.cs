/*
 * Drives the map screen's party portraits: each slot index shows the party member at that index of
 * PartyManager.AllPartyWithDead, or an empty hire/locked stone. InitStones sets each slot's
 * layout, and UpdateLabels refreshes health text, sliders and food icons. Clicks, hotkeys and the
 * automatic pass all go through CureChar, which spends food, refreshes the labels, saves the team
 * and raises FoodUsed. Event handlers are hooked in Start, and PersonaRemoved subscriptions are
 * added on enable and removed on disable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class MapCharacterHeadHandle : MonoBehaviour {
    #region values

    /// <summary>
    /// Names, Healths, HealthSliders, FoodPacket, ProfilePic, Stones, SheetControls and Wings are
    /// indexed by party slot, so they must have matching lengths of at least Stones.Length.
    /// </summary>
    public UILabel[] Names;
    public UILabel[] Healths;
    public BoxCollider2D[] HealOne; //heals using one packet of food
    public BoxCollider2D[] HealAll; //heals using all the food available to fill up the healthbar
    public BoxCollider2D OptionsButton;
    public BoxCollider2D AltButton; //Alternative button, "?" for help, or nothing
    public GameObject[] FoodPacket; //Shows when the character can use a food packet.
    public UITexture[] ProfilePic;
    public Transform[] Stones; //SlidingStones
    public UISlider[] HealthSliders;
    public SheetController[] SheetControls;

    public GameObject[] Wings;
    /// <summary>
    /// CompanionStones[k] belongs to slot k + 2; the first two slots have no companion stone.
    /// </summary>
    public BoxCollider2D[] CompanionStones;

    public AudioClip HoverSound;
    public AudioClip HealSound;
    /// <summary>
    /// Set on application quit so that OnDisable skips unsubscribing while the scene is being torn
    /// down.
    /// </summary>
    private bool dontDoIt;

    private const float SheetOpen = -381f;

    private const float SheetClose = 0f;

    /// <summary>
    /// Local Y given to Stones[i] by InitStones for an empty slot (closed) or an occupied slot
    /// (open).
    /// </summary>
    private const float ClosedFrameY = -2f; //constant for closed stone
    private const float OpenFrameY = -60f; //constant for open stone

    #endregion

    public static event EventManager.EventHandler FoodUsed;

    private void Start() {
        // OnEnable has already run these once; the delayed calls refresh the stones and labels
        // again a little later.
        Invoke("InitStones", 0.15f);
        Invoke("UpdateLabels", 0.2f);
        // Walks HealOne's length but also indexes HealAll, so HealAll must be at least as long.
        for (var i = 0; i < HealOne.Length; i++) {
            UIEventListener.Get(HealOne[i].gameObject).onClick += ClickedOnce;
            UIEventListener.Get(HealAll[i].gameObject).onClick += ClickedAll;

            UIEventListener.Get(HealOne[i].gameObject).onHover += HoverHealOnce;
            UIEventListener.Get(HealAll[i].gameObject).onHover += HoverHealAll;
        }
        UIEventListener.Get(OptionsButton.gameObject).onClick += OptionsClicked;
        UIEventListener.Get(AltButton.gameObject).onClick += AltClicked;

        UIEventListener.Get(OptionsButton.gameObject).onHover += Hover;
        UIEventListener.Get(AltButton.gameObject).onHover += Hover;
        for (var i = 0; i < CompanionStones.Length; i++) {
            UIEventListener.Get(CompanionStones[i].gameObject).onHover += CompanionTooltip;
        }
    }

    /// <summary>
    /// Runs on every enable, so the stones, labels and optional automatic feeding are redone each
    /// time the map UI is shown.
    /// </summary>
    private void OnEnable() {
        InitStones();

        UpdateLabels();
        if (SaveGameManager.pPrefs.HasKey("AutoFoodUse")) {
            AutoFoodUse();
        }
        foreach (var person in PartyManager.AllPartyWithDead) {
            person.PersonaRemoved += UpdateLabels;
        }
    }

    private void OnApplicationQuit() {
        dontDoIt = true;
    }

    private void OnDisable() {
        // Skipped on quit, during level loading or when no PartyManager instance exists, so
        // AllPartyWithDead is not read at those times.
        if (dontDoIt || Application.isLoadingLevel || PartyManager.Instance == null) {
            return;
        }
        foreach (var person in PartyManager.AllPartyWithDead) {
            person.PersonaRemoved -= UpdateLabels;
        }
    }

    private void Hover(GameObject go, bool isOver) {
        PlayerShipHandle.UIHovered = isOver;
    }

    private void CompanionTooltip(GameObject go, bool isOver) {
        PlayerShipHandle.UIHovered = isOver;
        if (isOver) {
            for (var i = 0; i < CompanionStones.Length; i++) {
                if (CompanionStones[i].gameObject == go) {
                    // Relies on InitStones having written "Locked" into the matching slot name;
                    // any other text shows the hire tooltip.
                    if (Names[i + 2].text == "Locked") {
                        MyToolTip.Show(Localization.Get("LockedTooltip"));
                    }
                    else {
                        MyToolTip.Show(Localization.Get("HireTooltip"));
                    }
                    break;
                }
            }
        }
    }

    private void HoverHealOnce(GameObject go, bool isOver) {
        PlayerShipHandle.UIHovered = isOver;
        if (isOver) {
            MyToolTip.Show(Localization.Format(
                               "HealthFill1", SingletonWithFullInspector<GameSettings>.Instance.HealthCuredByFood, 1));
            NGUITools.PlaySoundWithRandomPitch(HoverSound, 1);
        }
    }

    private void HoverHealAll(GameObject go, bool isOver) {
        PlayerShipHandle.UIHovered = isOver;
        if (isOver) {
            NGUITools.PlaySoundWithRandomPitch(HoverSound, 1);
            // Estimates how many packets a fill-up would use. With MaxHealth 100, CurrentHealth 55
            // and HealthCuredByFood 20, the integer division gives 45/20 = 2, capped by the food
            // stock.
            var numpackets = 0;
            for (var i = 0; i < HealAll.Length; i++) {
                if (go == HealAll[i].gameObject) {
                    var healingChar = PartyManager.AllPartyWithDead[i];
                    var fillup = healingChar.MaxHealth - healingChar.CurrentHealth;
                    numpackets = Mathf.Min(PartyManager.Instance.Food, fillup / SingletonWithFullInspector<GameSettings>.Instance.HealthCuredByFood);
                    break;
                }
            }
            // The tooltip never shows fewer than one packet, even when the estimate comes out as
            // zero.
            numpackets = Mathf.Max(1, numpackets);
            MyToolTip.Show(Localization.Format(
                "HealthFillAll", SingletonWithFullInspector<GameSettings>.Instance.HealthCuredByFood * numpackets, numpackets));
        }
    }

    private void ClickedOnce(GameObject go) {
        for (int i = 0; i < HealOne.Length; i++) {
            if (go == HealOne[i].gameObject) {
                CureChar(i);
                return;
            }
        }
    }

    private void ClickedAll(GameObject go) {
        for (int i = 0; i < HealAll.Length; i++) {
            if (go == HealAll[i].gameObject) {
                CureChar(i, true);
                return;
            }
        }
    }

    private void OptionsClicked(GameObject go) {
        UIManager.Instance.Pause.SwitchPause();
    }

    private void AltClicked(GameObject go) {
        HelpScreenHandle.Instance.ToogleHelp();
    }

    /// <summary>
    /// Feeds living members who can absorb a full packet, each time choosing the lowest health
    /// fraction. With A at 30/100 and B at 50/200, B (0.25) is fed before A (0.3). A member leaves
    /// the list once one more packet would overshoot MaxHealth, and the loop ends when food or the
    /// list runs out.
    /// </summary>
    private void AutoFoodUse() {
        var needHeal =
            PartyManager.AllPartyWithDead.Where(
                x =>
                x.CurrentHealth > 0 &&
                !(x.CurrentHealth > x.MaxHealth - SingletonWithFullInspector<GameSettings>.Instance.HealthCuredByFood))
                .Select(x => new Pair<CharMainHandle, int>(x, PartyManager.AllPartyWithDead.IndexOf(x)))
                .ToList();
        while (PartyManager.Instance.Food > 0 && needHeal.Count > 0) {
            var worstonetoheal = needHeal.MinElement(x => ((float)x.First.CurrentHealth / x.First.MaxHealth));
            CureChar(worstonetoheal.Second);
            if (worstonetoheal.First.CurrentHealth >
                worstonetoheal.First.MaxHealth - SingletonWithFullInspector<GameSettings>.Instance.HealthCuredByFood) {
                needHeal.Remove(worstonetoheal);
            }
        }
    }

    private void Update() {
        // Holding left Control turns a hotkey heal into a fill-up, in the same way as the HealAll
        // buttons.
        var fillItUp = Input.GetKey(KeyCode.LeftControl);
        if (InputControl.GetButtonDown(Controls.buttons.Heal1)) {
            CureChar(0, fillItUp);
        }
        if (InputControl.GetButtonDown(Controls.buttons.Heal2)) {
            CureChar(1, fillItUp);
        }
        if (InputControl.GetButtonDown(Controls.buttons.Heal3)) {
            CureChar(2, fillItUp);
        }
        if (InputControl.GetButtonDown(Controls.buttons.Heal4)) {
            CureChar(3, fillItUp);
        }
    }

    /// <summary>
    /// Fill healing status bar with restoration from food packet.
    /// Restoration amount is based on GameSettings.HealthCuredByFood, and the amount of food packets is decreased.
    /// </summary>
    /// <param name="i">Index for person: 0-player, 1-damodar, 2, 3 </param>
    /// <param name="fillItUp">if true will use all available food packets</param>
    private void CureChar(int i, bool fillItUp = false) {
        // Each guard returns before any food is spent: index outside the party, dead member, no
        // food, or already at full health.
        if (PartyManager.AllPartyWithDead.Count <= i) {
            return;
        }
        var person = PartyManager.AllPartyWithDead[i];
        if (person.CurrentHealth == 0) {
            return;
        }
        if (PartyManager.Instance.Food == 0) {
            return;
        }
        if (person.CurrentHealth >= person.MaxHealth) {
            return;
        }
        var oldFood = PartyManager.Instance.Food;
        // The do-while always applies one packet. Fill-up mode then keeps going only while a whole
        // packet still fits below MaxHealth. From 55/100 with 20 per packet, it heals to 75, then
        // to 95, and stops there.
        do {
            person.CurrentHealth = Mathf.Min(person.CurrentHealth + SingletonWithFullInspector<GameSettings>.Instance.HealthCuredByFood,
                                             person.MaxHealth);
            --PartyManager.Instance.Food;
            AnalyticsManager.SendEvent("FoodUsedForHeal");
        }
        while (fillItUp && PartyManager.Instance.Food > 0 &&
               person.CurrentHealth <= person.MaxHealth - SingletonWithFullInspector<GameSettings>.Instance.HealthCuredByFood);

        UpdateLabels();

        // This is new minus old food, so it is negative. Going from 5 to 3 gives -2, and the
        // achievement handler receives 2.
        var foodused = PartyManager.Instance.Food - oldFood;
        Singleton<SteamAchievementsHandle>.Instance.FoodEaten(-foodused);
        Singleton<UIManager>.Instance.MapUI.HaveFlyingText(foodused, ResourceTypes.Food);
        SaveGameManager.SaveTeam();
        // Clears the hover flag when the member reaches full health.
        if (person.CurrentHealth == person.MaxHealth) {
            PlayerShipHandle.UIHovered = false;
        }

        if (FoodUsed != null) {
            FoodUsed();
        }
        NGUITools.PlaySoundWithRandomPitch(HealSound, 1);
    }

    /// <summary>
    /// Refresh health labels, health sliders and food packet indicators of all party members.
    /// </summary>
    private void UpdateLabels() {
        // Slots past the party size are left as InitStones set them.
        for (int i = 0; i < Healths.Length; i++) {
            if (PartyManager.AllPartyWithDead.Count > i) {
                var person = PartyManager.AllPartyWithDead[i];
                if (person == null) {
                    continue;
                }
                // A dead member's text and food icon are left alone, keeping the "Dead" label from
                // InitStones, but the slider is still updated to 0.
                if (person.CurrentHealth != 0) {
                    Healths[i].text = string.Format("{0}/{1}", person.CurrentHealth, person.MaxHealth);
                }
                // The slider takes the health fraction, so 30/120 gives 0.25.
                HealthSliders[i].value = (float)person.CurrentHealth / (float)person.MaxHealth;

                if (person.CurrentHealth != 0) {
                    FoodPacket[i].SetActive(!(person.CurrentHealth == person.MaxHealth));
                }
            }
        }
    }

    /// <summary>
    /// Check all stones: an empty slot shows a closed stone marked as hireable or locked,
    /// an occupied slot shows an open stone with the character, greyed out when dead.
    /// </summary>
    private void InitStones() {
        // Slot 0 and 1 layouts are chosen the same way, but only slots from index 2 toggle a
        // companion stone.
        for (var i = 0; i < Stones.Length; i++) {
            if (PartyManager.AllPartyWithDead.Count <= i) {
                // A slot is locked when its index is above MaxNumberOfCompanions + 1. With one
                // allowed companion, empty slots up to index 2 show "Hire" and slot 3 shows
                // "Locked".
                if (PartyManager.Instance.MaxNumberOfCompanions + 1 < i) {
                    Names[i].text = "Locked";
                    if (i == 2) {
                        // Locked slots feed the slider from SaveGameManager.Data.TotalInfluence,
                        // using one less for slots after index 2.
                        HealthSliders[i].value = SaveGameManager.Data.TotalInfluence;
                    }
                    else {
                        HealthSliders[i].value = SaveGameManager.Data.TotalInfluence - 1;
                    }
                }
                else {
                    Names[i].text = "Hire";
                    HealthSliders[i].value = 1;
                }
                // Empty slots recolor the slider's first two child sprites differently from
                // occupied slots, which reset them at the end of this method.
                HealthSliders[i].transform.GetChild(0).GetComponent<UI2DSprite>().color =
                    new Color(0.87890625f, 0.75390625f, 0.609375f);
                HealthSliders[i].transform.GetChild(1).GetComponent<UI2DSprite>().color =
                    new Color(0.05078125f, 0.3671875f, 0.99609375f);
                Healths[i].text = string.Empty;
                FoodPacket[i].SetActive(false);
                Stones[i].localPosition = new Vector3(0f, ClosedFrameY, 0f);
                SheetControls[i].SetCharacter(null);
                Wings[i].SetActive(false);
                // The companion stone's collider is enabled only while its slot is empty, so the
                // hire or locked tooltip appears only there.
                if (i >= 2) {
                    CompanionStones[i - 2].enabled = true;
                }
            }
            else {
                var person = PartyManager.AllPartyWithDead[i];
                
                if (person == null) {
                    continue;
                }
                ProfilePic[i].mainTexture = person.GetFacebookPicture();
                Names[i].text = person.name;
                if (person.CurrentHealth == 0) {
                    // Dead members get a dark tint, no food icon and the text "Dead".
                    ProfilePic[i].color = new Color(0.12109375f, 0.12109375f, 0.12109375f);
                    FoodPacket[i].SetActive(false);
                    Healths[i].text = "Dead";
                }
                else {
                    ProfilePic[i].color = Color.white;
                    FoodPacket[i].SetActive(!(person.CurrentHealth == person.MaxHealth));
                }
                // Wings show when the member is a key in the party's HasProtection map.
                Wings[i].SetActive(PartyManager.Instance.HasProtection.ContainsKey(person));
                HealthSliders[i].transform.GetChild(0).GetComponent<UI2DSprite>().color =
                    new Color(0.76953125f, 0f, 0f);
                HealthSliders[i].transform.GetChild(1).GetComponent<UI2DSprite>().color =
                    new Color(0.15234375f, 0.76953125f, 0f);
                HealthSliders[i].value = (float)person.CurrentHealth / (float)person.MaxHealth;
                Stones[i].localPosition = new Vector3(0f, OpenFrameY, 0f);
                SheetControls[i].SetCharacter(person);
                if (i >= 2) {
                    CompanionStones[i - 2].enabled = false;
                }
            }
        }
    }
}
