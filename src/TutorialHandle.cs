/*
 * Shows one-time tutorial tooltips: each tooltip is spawned from a prefab, parented into the UI,
 * configured through a TutorialTooltipHandle method and then marked done with a save-game flag.
 * Start subscribes to turn, UI and encounter events only for tutorials whose flag is still
 * missing. Each turn-phase and companion handler unsubscribes itself once its tooltip has been
 * shown. The map handler picks tooltips from the party's state each time the UI switches to the
 * map. ShowSpecialBubbleTooltip and ShowUpgradeTutorials are public entry points that other code
 * calls directly.
 */
using System;
using System.Linq;
using UnityEngine;

public class TutorialHandle : Singleton<TutorialHandle>
{
    void Start()
    {
        if (GameSettings.ForceEncounterFromBuilder || SingletonWithFullInspector<GameSettings>.Instance.QuickBattle) //teaching doesn't hold hands
            return;
        UIManager.UIChanged += UIChange;
        // AttackStart serves two tutorials, attack and skip-phase, so it stays hooked while either
        // of their flags is missing.
        if (!SaveGameManager.HasEncounterVariable("Tutorial_Attack") || !SaveGameManager.HasEncounterVariable("Tutorial_SkipPhase"))
            TurnManager.AttackStart += AttackStart;
        if (!SaveGameManager.HasEncounterVariable("Tutorial_Misc"))
            TurnManager.MiscStart += MiscStart;
        if (!SaveGameManager.HasEncounterVariable("Tutorial_Movement"))
            TurnManager.MovementStart += MovementStart;
        if (!SaveGameManager.HasEncounterVariable("Tutorial_UnlockCompanion"))
            EncounterManager.CompanionUnlocked += EncounterManager_CompanionUnlocked;
    }

    /// <summary>
    /// Prefab cloned for every tooltip; RootofUI is the parent for most of them, while
    /// AlliencePanel holds only the alliance tooltip.
    /// </summary>
    public TutorialTooltipHandle Pref;
    public Transform RootofUI;
    public Transform AlliencePanel;

    /// <summary>
    /// Unsubscribes every handler, including ones Start skipped or the handlers already removed;
    /// removing a delegate that is not attached leaves a C# event unchanged.
    /// </summary>
    void OnDestroy()
    {
        UIManager.UIChanged -= UIChange;
        TurnManager.AttackStart -= AttackStart;
        TurnManager.MiscStart -= MiscStart;
        TurnManager.MovementStart -= MovementStart;
        EncounterManager.CompanionUnlocked -= EncounterManager_CompanionUnlocked;
        MapCharacterHeadHandle.FoodUsed -= MapCharacterHeadHandle_FoodUsed;
    }
    
    /// <summary>
    /// Only the Map state does anything. The dead, food and alliance checks each break out of the
    /// switch after showing, so one map entry shows at most one of those three. Otherwise the
    /// following if/else chain shows at most one of welcome, dust, enchantment or misc-upgrade.
    /// </summary>
    void UIChange(UIManager.GameState target)
    {
        switch (target)
        {
            case UIManager.GameState.Map:
                if (!SaveGameManager.HasEncounterVariable("Tutorial_Dead"))
                {
                    if (SingletonWithFullInspector<PartyManager>.Instance.Player1IsDead || SingletonWithFullInspector<PartyManager>.Instance.Player2IsDead)
                    {
                        TutorialTooltipHandle deadTutorial = Pref.Spawn();
                        deadTutorial.transform.SetParent(RootofUI, false);
                        deadTutorial.DeadGuyTutorial();
                        SaveGameManager.SetEncounterVariable("Tutorial_Dead", true);
                        break;
                    }
                }
                // The food flag is not set here. It is set only when FoodUsed fires, so this
                // tooltip comes back on every map entry while any party member is below full
                // health and no food has been used.
                if (!SaveGameManager.HasEncounterVariable("Tutorial_Food2"))
                {
                    if (PartyManager.AllParty.Any(x => x.CurrentHealth != x.Stats.Health))
                    {
                        TutorialTooltipHandle foodUsage = Pref.Spawn();
                        foodUsage.transform.SetParent(RootofUI, false);
                        foodUsage.UseFoodTutorial();
                        // Remove before add so that repeated map entries leave exactly one
                        // FoodUsed handler attached.
                        MapCharacterHeadHandle.FoodUsed -= MapCharacterHeadHandle_FoodUsed;
                        MapCharacterHeadHandle.FoodUsed += MapCharacterHeadHandle_FoodUsed;
                        break;
                    }
                }
                if (!SaveGameManager.HasEncounterVariable("Tutorial_Allience"))
                {
                    if (SingletonWithFullInspector<PartyManager>.Instance.AllienceChart.Any(x => x.Value > 0))
                    {
                        TutorialTooltipHandle alliencPan = Pref.Spawn();
                        alliencPan.transform.SetParent(AlliencePanel, false);
                        alliencPan.ShowAllienceTutorial();
                        SaveGameManager.SetEncounterVariable("Tutorial_Allience", true);
                        break;
                    }
                }

                // Welcome always comes first; the later tooltips need its flag set, so they can
                // appear on a later map entry at the earliest.
                if (!SaveGameManager.HasEncounterVariable("Tutorial_WelcomeToMap"))
                {
                    TutorialTooltipHandle welcome = Pref.Spawn();
                    welcome.transform.SetParent(RootofUI, false);
                    welcome.ShowWelcomeToDys();
                    SaveGameManager.SetEncounterVariable("Tutorial_WelcomeToMap", true);
                }
                else if (!SaveGameManager.HasEncounterVariable("Tutorial_Dust") && SingletonWithFullInspector<PartyManager>.Instance.Dust >= 3)
                {
                    TutorialTooltipHandle dustTutorial = Pref.Spawn();
                    dustTutorial.transform.SetParent(RootofUI, false);
                    dustTutorial.UseDustTutorial();
                    SaveGameManager.SetEncounterVariable("Tutorial_Dust", true);
                }
                else if (!SaveGameManager.HasEncounterVariable("Tutorial_EnchantmentUpg") && SingletonWithFullInspector<PartyManager>.Instance.Frag >= SingletonWithFullInspector<GameSettings>.Instance.UpgradeCost * 2)
                {
                    TutorialTooltipHandle enchantmentTutorial = Pref.Spawn();
                    enchantmentTutorial.transform.SetParent(RootofUI, false);
                    enchantmentTutorial.ShowEnchantmentTutorial();
                    SaveGameManager.SetEncounterVariable("Tutorial_EnchantmentUpg", true);
                }
                else if (!SaveGameManager.HasEncounterVariable("Tutorial_MiscUpg") && SingletonWithFullInspector<PartyManager>.Instance.Dust >= 15)
                {
                    TutorialTooltipHandle miscUpgTutorial = Pref.Spawn();
                    miscUpgTutorial.transform.SetParent(RootofUI, false);
                    miscUpgTutorial.ShowMiscUpgTutorial();
                    SaveGameManager.SetEncounterVariable("Tutorial_MiscUpg", true);
                }

                break;
        }
    }

    /// <summary>
    /// One-shot: it detaches itself and records the food tutorial as done the first time food is
    /// used.
    /// </summary>
    void MapCharacterHeadHandle_FoodUsed()
    {
        MapCharacterHeadHandle.FoodUsed -= MapCharacterHeadHandle_FoodUsed;
        SaveGameManager.SetEncounterVariable("Tutorial_Food2", true);
    }

    /// <summary>
    /// Returns true and shows the skip-phase tooltip when no enemy is within the current player's
    /// longest attack range. Example: maxRange 3 and every enemy at hex distance 4 or more means
    /// nothing can be hit, so the tooltip shows and the flag is set.
    /// </summary>
    bool SkipPhaseCheck()
    {
        // Assumes the current player has at least one attack power, because Max throws on an empty
        // sequence.
        int maxRange = TurnManager.CurrentPlayer.Stats.AttackPowers.Max(x => x.Range);
        foreach (CharMainHandle mainHandle in TurnManager.Instance.AllCharacters)
        {
            if (mainHandle.SaveData.CharSide == CharacterSide.Enemy && Zalrinix.Hexagons.HexCoord.Distance(mainHandle.CurrentHex.HexCoordInside, TurnManager.CurrentPlayer.CurrentHex.HexCoordInside) <= maxRange)
                return false;
        }
        TutorialTooltipHandle skipPhaseTutorial = Pref.Spawn();
        skipPhaseTutorial.transform.SetParent(RootofUI, false);
        skipPhaseTutorial.ShowSkipPhaseTutorial();
        SaveGameManager.SetEncounterVariable("Tutorial_SkipPhase", true);
        return true;
    }

    /// <summary>
    /// Ignores turns of characters outside the party. The skip check runs before the attack tooltip
    /// so that tooltip can move to make room for it. The handler is removed only after the skip
    /// tooltip has been shown, so it keeps running on later attack phases even after the attack
    /// flag is set.
    /// </summary>
    void AttackStart()
    {
        if (!PartyManager.AllParty.Contains(TurnManager.CurrentPlayer)) return;
        bool skippingphase = SkipPhaseCheck();
        if (!SaveGameManager.HasEncounterVariable("Tutorial_Attack"))
        {
            TutorialTooltipHandle attacktutorial = Pref.Spawn();
            attacktutorial.transform.SetParent(RootofUI, false);
            attacktutorial.UseAttackTutorial(skippingphase);
            SaveGameManager.SetEncounterVariable("Tutorial_Attack", true);
        }

        if (skippingphase)
            TurnManager.AttackStart -= AttackStart;
    }
    /// <summary>
    /// Shows once, on the first party member's utility phase, then detaches.
    /// </summary>
    void MiscStart()
    {
        if (!PartyManager.AllParty.Contains(TurnManager.CurrentPlayer)) return;
        TutorialTooltipHandle Miscstutorial = Pref.Spawn();
        Miscstutorial.transform.SetParent(RootofUI, false);
        Miscstutorial.UseMiscTutorial();
        SaveGameManager.SetEncounterVariable("Tutorial_Misc", true);
        TurnManager.MiscStart -= MiscStart;
    }
    /// <summary>
    /// Shows once, on the first party member's movement phase, then detaches.
    /// </summary>
    void MovementStart()
    {
        if (!PartyManager.AllParty.Contains(TurnManager.CurrentPlayer)) return;
        TutorialTooltipHandle Movementtutorial = Pref.Spawn();
        Movementtutorial.transform.SetParent(RootofUI, false);
        Movementtutorial.UseMobilityTutorial();
        SaveGameManager.SetEncounterVariable("Tutorial_Movement", true);
        TurnManager.MovementStart -= MovementStart;
    }
    /// <summary>
    /// Delays the tooltip by 1.5 seconds. Invoke finds the helper by its name string, so renaming
    /// the helper breaks this call. The flag is set only when the helper runs.
    /// </summary>
    public void ShowSpecialBubbleTooltip()
    {
        if (SaveGameManager.HasEncounterVariable("Tutorial_SpecialBuble"))
            return;
        Invoke("ShowSpecialBubbleTooltipHelper", 1.5f);
    }

    void ShowSpecialBubbleTooltipHelper()
    {
        TutorialTooltipHandle special = Pref.Spawn();
        special.transform.SetParent(RootofUI, false);
        special.ShowSpecialBubbleTutorial();
        SaveGameManager.SetEncounterVariable("Tutorial_SpecialBuble", true);
    }

    /// <summary>
    /// Spawns all three upgrade tooltips at once under one shared flag; each closes itself when the
    /// upgrade screen closes.
    /// </summary>
    public void ShowUpgradeTutorials()
    {
        if (SaveGameManager.HasEncounterVariable("Tutorial_Upgrade"))
            return;
        TutorialTooltipHandle up1 = Pref.Spawn();
        up1.transform.SetParent(RootofUI, false);
        up1.ShowUpgradeTutorial1();

        TutorialTooltipHandle up2 = Pref.Spawn();
        up2.transform.SetParent(RootofUI, false);
        up2.ShowUpgradeTutorial2();

        TutorialTooltipHandle up3 = Pref.Spawn();
        up3.transform.SetParent(RootofUI, false);
        up3.ShowUpgradeTutorial3();

        SaveGameManager.SetEncounterVariable("Tutorial_Upgrade", true);
    }

    /// <summary>
    /// Runs on the first companion unlock, records the flag, then detaches.
    /// </summary>
    void EncounterManager_CompanionUnlocked()
    {
        TutorialTooltipHandle comp = Pref.Spawn();
        comp.transform.SetParent(RootofUI, false);
        comp.ShowCompaionUnlockTutorial();
        SaveGameManager.SetEncounterVariable("Tutorial_UnlockCompanion", true);
        EncounterManager.CompanionUnlocked -= EncounterManager_CompanionUnlocked;
    }
}
