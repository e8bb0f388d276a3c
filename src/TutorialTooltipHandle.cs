/*
 * Drives one tutorial tooltip panel. Each public Show/Use method picks which pointer arrow is
 * visible, sets a local position and localized header and body text, and optionally shows an icon.
 * It then subscribes to the event that should dismiss the panel and activates it. Any close path,
 * whether the close button, a UI change, a power use, a phase end, a dialog response or the
 * upgrade screen closing, ends in Close, which destroys the GameObject. OnDestroy then detaches
 * every dismissal handler, so a panel never outlives its subscriptions.
 */
using UnityEngine;
using System.Collections.Generic;

public class TutorialTooltipHandle : MonoBehaviour
{
    /// <summary>
    /// Pointer arrows; OpenArrow enables at most one of them by index.
    /// </summary>
    public GameObject[] Arrows;

    /// <summary>
    /// Start runs on the first frame the panel is active, so the close button is wired up after the
    /// Show method has activated the object.
    /// </summary>
    void Start()
    {
        UIEventListener.Get(CloseButton.gameObject).onClick += new UIEventListener.VoidDelegate(Close);
    }

    public UILabel Header;
    public UILabel MainText;
    public UIButton CloseButton;

    public GameObject IconHolder;
    public UI2DSprite IconPlace;
    public Sprite AdvantureIcon;
    public Sprite BazaarIcon;
    public Sprite GuildIcon;
    public Sprite AltarIcon;

    /// <summary>
    /// Points at the living party member with the lowest health ratio who is not at full health.
    /// Example: members at 30/60 (0.5) and 10/50 (0.2) select the second. If nobody qualifies, the
    /// panel is neither positioned nor activated and no close hook is attached.
    /// </summary>
    public void UseFoodTutorial()
    {
        OpenArrow(0);
        Vector3 endPosition = Vector3.zero;
        List<CharMainHandle> AllPlayers = PartyManager.AllPartyWithDead;
        endPosition.y = 302;


        int selectedChar = -1;
        // Starts above any possible ratio (at most 1), so the first qualifying member is always
        // taken.
        float currentProgress = 100;

        for (int i = 0; i < AllPlayers.Count; i++)
        {
            CharMainHandle item = AllPlayers[i];
            // Skips full-health members and dead ones (health 0). Indexes come from
            // AllPartyWithDead, so dead members still count toward i.
            if (item.CurrentHealth != item.MaxHealth && item.CurrentHealth != 0)
            {
                float ratio = item.CurrentHealth / (float)item.MaxHealth;
                if (ratio < currentProgress)
                {
                    selectedChar = i;
                    currentProgress = ratio;
                }
            }
        }

        if (selectedChar != -1)
        {
            // Maps party slot 0 to 3 to an x offset; any higher index leaves x at 0.
            switch (selectedChar)
            {
                case 0:
                    endPosition.x = -214;
                    break;
                case 1:
                    endPosition.x = -111;
                    break;
                case 2:
                    endPosition.x = 111;
                    break;
                case 3:
                    endPosition.x = 214;
                    break;
            }
            transform.localPosition = endPosition;
            Header.text = Localization.Get("UsingFood_Title");
            MainText.text = Localization.Get("UsingFood_TutorialTooltip");
            UIManager.UIChanged += UIChangeClose;

            gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Points at slot 0 when Player1IsDead is set, otherwise at slot 1, and adds the altar icon.
    /// </summary>
    public void DeadGuyTutorial()
    {
        OpenArrow(0);
        Vector3 endPosition = Vector3.zero;
        endPosition.y = 302;

        if (SingletonWithFullInspector<PartyManager>.Instance.Player1IsDead)
            endPosition.x = -214;
        else
            endPosition.x = -111;

        transform.localPosition = endPosition;
        Header.text = Localization.Get("DeadGuy_Title");
        MainText.text = Localization.Get("DeadGuy_TutorialTooltip");
        UIManager.UIChanged += UIChangeClose;
        PutIcon(AltarIcon);
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Arrowless, centred near the top at y 292; the welcome, enchantment and misc-upgrade tooltips
    /// use the same spot.
    /// </summary>
    public void UseDustTutorial()
    {
        OpenArrow(-1);
        Vector3 endPosition = Vector3.zero;
        endPosition.y = 292;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("UsingDust_Title");
        MainText.text = Localization.Get("UsingDust_TutorialTooltip");
        UIManager.UIChanged += UIChangeClose;
        gameObject.SetActive(true);
    }

    public void ShowWelcomeToDys()
    {
        OpenArrow(-1);
        Vector3 endPosition = Vector3.zero;
        endPosition.y = 292;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("MapIntro_Title");
        MainText.text = Localization.Get("MapIntro_TutorialTooltip");
        UIManager.UIChanged += UIChangeClose;
        gameObject.SetActive(true);
    }

    public void ShowAllienceTutorial()
    {
        OpenArrow(3);
        Vector3 endPosition = Vector3.zero;
        endPosition.x = 484;
        endPosition.y = -228;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("GainingReputation_Title");
        MainText.text = Localization.Get("GainingReputation_TutorialTooltip");
        UIManager.UIChanged += UIChangeClose;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// When the skip-phase tooltip is shown too, this one hides its arrow and sits at y -265
    /// instead of pointing down from -307.
    /// </summary>
    public void UseAttackTutorial(bool showingskip)
    {
        Vector3 endPosition = Vector3.zero;
        endPosition.x = 368;
        if (showingskip)
        {
            OpenArrow(-1);
            endPosition.y = -265;
        }
        else
        {
            OpenArrow(2);
            endPosition.y = -307;
        }
        transform.localPosition = endPosition;
        Header.text = Localization.Get("WeaponPhase_Title");
        MainText.text = Localization.Get("WeaponPhase_TutorialTooltip");
        // Phase tooltips close as soon as a power is used or the phase ends, whichever comes
        // first.
        CharMainHandle.PowerUseStarted += End;
        TurnManager.PhaseEnd += End;
        gameObject.SetActive(true);
    }

    public void ShowSkipPhaseTutorial()
    {
        OpenArrow(2);
        Vector3 endPosition = Vector3.zero;
        endPosition.x = 368;
        endPosition.y = -444;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("SkippingPhase_Title");
        MainText.text = Localization.Get("SkippingPhase_TutorialTooltip");
        CharMainHandle.PowerUseStarted += End;
        TurnManager.PhaseEnd += End;
        gameObject.SetActive(true);
    }

    public void UseMiscTutorial()
    {
        OpenArrow(2);
        Vector3 endPosition = Vector3.zero;
        endPosition.y = -303;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("UtilityPhase_Title");
        MainText.text = Localization.Get("UtilityPhase_TutorialTooltip");
        CharMainHandle.PowerUseStarted += End;
        TurnManager.PhaseEnd += End;
        gameObject.SetActive(true);
    }

    public void UseMobilityTutorial()
    {
        OpenArrow(2);
        Vector3 endPosition = Vector3.zero;
        endPosition.x = -322;
        endPosition.y = -350;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("MovementPhase_Title");
        MainText.text = Localization.Get("MovementPhase_TutorialTooltip");
        CharMainHandle.PowerUseStarted += End;
        TurnManager.PhaseEnd += End;
        gameObject.SetActive(true);
    }

    public void ShowSpecialBubbleTutorial()
    {
        OpenArrow(3);
        Vector3 endPosition = Vector3.zero;
        endPosition.x = -243;
        endPosition.y = -363;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("SpecialBubbles_Title");
        MainText.text = Localization.Get("SpecialBubbles_TutorialTooltip");
        // Closes on the next dialog response instead of on a UI change.
        DialogManager.ResponseClicked += End;
        gameObject.SetActive(true);
    }

    public void ShowUpgradeTutorial1()
    {
        OpenArrow(1);
        Vector3 endPosition = Vector3.zero;
        endPosition.x = -575;
        endPosition.y = 97;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("HeadUpgrade_Title");
        MainText.text = Localization.Get("HeadUpgrade_TutorialTooltip");
        // All three upgrade tooltips close together on the single UpgradeClosed event.
        UpgradeMasterHandle.UpgradeClosed += End;
        gameObject.SetActive(true);
    }

    public void ShowUpgradeTutorial2()
    {
        OpenArrow(3);
        Vector3 endPosition = Vector3.zero;
        endPosition.x = 575;
        endPosition.y = 97;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("HiltUpgrade_Title");
        MainText.text = Localization.Get("HiltUpgrade_TutorialTooltip");
        UpgradeMasterHandle.UpgradeClosed += End;
        gameObject.SetActive(true);
    }

    public void ShowUpgradeTutorial3()
    {
        OpenArrow(3);
        Vector3 endPosition = Vector3.zero;
        endPosition.x = 575;
        endPosition.y = -196;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("Enhancement_Title");
        MainText.text = Localization.Get("Enhancement_TutorialTooltip");
        UpgradeMasterHandle.UpgradeClosed += End;
        gameObject.SetActive(true);
    }

    public void ShowCompaionUnlockTutorial()
    {
        OpenArrow(0);
        Vector3 endPosition = Vector3.zero;
        endPosition.x = -262;
        endPosition.y = 217;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("CompanionUnlock_Title");
        MainText.text = Localization.Get("CompanionUnlock_TutorialTooltip");
        // Closes on the next dialog response and shows the adventure icon.
        DialogManager.ResponseClicked += End;
        PutIcon(AdvantureIcon);
        gameObject.SetActive(true);
    }

    public void ShowEnchantmentTutorial()
    {
        OpenArrow(-1);
        Vector3 endPosition = Vector3.zero;
        endPosition.y = 292;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("WeaponUpgrade_Title");
        MainText.text = Localization.Get("WeaponUpgrade_TutorialTooltip");
        UIManager.UIChanged += UIChangeClose;
        PutIcon(BazaarIcon);
        gameObject.SetActive(true);
    }

    public void ShowMiscUpgTutorial()
    {
        OpenArrow(-1);
        Vector3 endPosition = Vector3.zero;
        endPosition.y = 292;
        transform.localPosition = endPosition;
        Header.text = Localization.Get("UtilityUpgrade_Title");
        MainText.text = Localization.Get("UtilityUpgrade_TutorialTooltip");
        UIManager.UIChanged += UIChangeClose;
        PutIcon(GuildIcon);
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Shifts the body text down to y -37 to make room, then shows the icon holder with the given
    /// sprite.
    /// </summary>
    void PutIcon(Sprite icon)
    {
        MainText.transform.localPosition = new Vector3(0, -37);
        IconHolder.SetActive(true);
        IconPlace.sprite2D = icon;
    }

    /// <summary>
    /// Adapts the UIChanged signature to Close; any state change dismisses the panel.
    /// </summary>
    void UIChangeClose(UIManager.GameState target)
    {
        Close(null);
    }
    void End()
    {
        Close(null);
    }

    /// <summary>
    /// The parameter exists only to match the button-click delegate and is ignored. Unity's null
    /// comparison treats destroyed objects as null, so a repeated call after the object is gone
    /// does nothing.
    /// </summary>
    void Close(GameObject go)
    {
        if (this != null && gameObject != null)
            Destroy(gameObject);
    }

    /// <summary>
    /// Detaches every dismissal handler, whichever were attached, so destroyed panels stop
    /// receiving the static events.
    /// </summary>
    void OnDestroy()
    {
        UIManager.UIChanged -= UIChangeClose;
        CharMainHandle.PowerUseStarted -= End;
        TurnManager.PhaseEnd -= End;
        DialogManager.ResponseClicked -= End;
        UpgradeMasterHandle.UpgradeClosed -= End;
    }

    /// <summary>
    /// Enables the arrow whose position equals index and disables the rest; -1, or any index
    /// outside the array, hides them all.
    /// </summary>
    void OpenArrow(int index)
    {

        for (int i = 0; i < Arrows.Length; i++)
        {
            if (i == index)
                Arrows[i].SetActive(true);
            else
                Arrows[i].SetActive(false);
        }
    }
}
