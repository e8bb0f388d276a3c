/*
 * Holds one power's inspector-edited settings: range, cooldown, target, visual and sound effects,
 * and a tree of EffectBase objects. It also derives values from that data. ModifiedRange applies
 * the active misc upgrade to the range. GetToolTip builds a tooltip once and caches it: it uses a
 * spreadsheet row if one exists, otherwise it walks the effect tree recursively, and it then adds
 * upgrade text for the current turn phase and a stats line. GetUpgradeNoList walks the same tree
 * to collect the distinct upgrade numbers it references. ResetGeneratedTooltip must be called
 * after the upgrade or weapon state changes, or the cached text stays stale.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using System.Linq;
using FullInspector;

public class Power
{
    [InspectorMargin(15)]
    public string ID;

    public string Name;
    
    /// <summary>
    /// Cached tooltip text. A null or empty value means GetToolTip rebuilds it on its next call.
    /// Only GenerateTooltip fills it, and only ResetGeneratedTooltip clears it.
    /// </summary>
    private string generatedToolTip;



    [InspectorTooltip("Choose target Enemy for melee and make the range 1")]
    public int Range = 1;
    [InspectorTooltip("'0' for use at will. '1' will close it for one round")]
    public int CoolDown;


    [InspectorTooltip("Choose target Enemy for melee and make the range 1")]
    public PowerTarget Target;
    /// <summary>
    /// Each entry maps an upgrade number to a range that replaces Range while that upgrade is
    /// currentMiscUpgrade.
    /// </summary>
    public UpgradedRange[] RangeUpgrades;

    #region Helpers
    [HideInInspector]
    public SpellType SpellType { get; set; }

    [HideInInspector]
    public int AINumber { get; set; }

    /// <summary>
    /// Returns the NewRange of the first entry whose UpgradeNo equals currentMiscUpgrade, and Range
    /// otherwise. With Range 3 and entries {1→5, 2→7}, upgrade 2 gives 7, upgrade 3 gives 3, and
    /// upgrade 0 gives 3 without scanning the entries.
    /// </summary>
    public int ModifiedRange
    {
        get
        {
            if (currentMiscUpgrade == 0 || RangeUpgrades == null || RangeUpgrades.Length == 0)
                return Range;
            foreach (UpgradedRange range in RangeUpgrades)
            {
                if (range.UpgradeNo == currentMiscUpgrade)
                {
                    return range.NewRange;
                }
            }
            return Range;
        }
    }
    /// <summary>
    /// Builds the tooltip only when the cache is empty, so the phase chosen on the first call stays
    /// baked into the text until ResetGeneratedTooltip is called.
    /// </summary>
    public string GetToolTip()
    {
        if (generatedToolTip == null || generatedToolTip.Length == 0)
        {
            // During battle in that level, the phase comes from the current player's power lists:
            // AttackPowers gives Attack, MiscPowers gives Utility, and anything else gives
            // Movement. Outside battle, Movement is used, which adds no upgrade section.
            if (Application.loadedLevelName == "04Game"
                && UIManager.CurrentState == UIManager.GameState.Battle)
            {
                if (TurnManager.CurrentPlayer.Stats.AttackPowers.Contains(this))
                    GenerateTooltip(TurnManager.TurnPhases.Attack);
                else if (TurnManager.CurrentPlayer.Stats.MiscPowers.Contains(this))
                    GenerateTooltip(TurnManager.TurnPhases.Utility);
                else
                    GenerateTooltip(TurnManager.TurnPhases.Movement);
            }
            else
                GenerateTooltip(TurnManager.TurnPhases.Movement);
        }
        return generatedToolTip;
    }

    [InspectorDisabled]
    public int NumberOfMiscUpgrades
    {
        get;
        set;
    }

    /// <summary>
    /// Zero means no misc upgrade is active. ModifiedRange and the Utility tooltip section both
    /// check for zero before looking anything up.
    /// </summary>
    public int currentMiscUpgrade { get; set; }
    #endregion

    #region Effect

    [HideInInspector]
    public ConditionManager conditions;

    [InspectorTooltip("Spell effect list")]
    public List<PowerFXHolder> FxList;

    public bool EnemyShouldBackUp;

    [InspectorTooltip("Sound FX to start playing when casting")]
    public AudioClip SoundAtCast;
    [InspectorTooltip("Sound FX to start playing when spell is created")]
    public AudioClip SoundAtStep;

    
    [InspectorTooltip("Icon to show on GUI")]
    public Sprite PowerIcon;
    [InspectorTooltip("Trigger Name for effect animation. Ask Dorian")]
    public string TriggerName;

    [InspectorTooltip("The Radious From Selected Hex")]
    public EffectRadious Radious;
    [InspectorTooltip("When choosing target it will not show caster as a possiblity")]
    public bool ExludeCasterHex;
    public bool BloodSplash = true;
    public EffectBase[] Effects;

    /// <summary>
    /// Describes one visual effect spawned by the power. The private bool properties below are
    /// named by InspectorShowIf, so the Volume, DoEffects, ExcludeCenter and delay fields appear in
    /// the inspector only when they apply to the chosen Target.
    /// </summary>
    public class PowerFXHolder
    {
        public PowerFXHandle FXPref;

        public PowerFXTarget Target;

        public bool DontReverse;

        public bool Do180;

        public AudioClip SoundFX;

        [InspectorRange(0, 1),
        InspectorShowIf("HasSound")]
        public float Volume = 1;

        [InspectorShowIf("showDoEffect")]
        public bool DoEffects = true;

        public float DelayTime = 0;

        [InspectorShowIf("isArea")]
        public bool ExcludeCenter;

        [InspectorShowIf("IsExpending")]
        public float DeleyPerExpendingHex = .2f;

        private bool IsExpending
        {
            get
            {
                return Target == PowerFXTarget.TargetAllHexesExpeding;
            }
        }

        private bool HasSound
        {
            get
            {
                return SoundFX != null;
            }
        }

        private bool showDoEffect
        {
            get
            {
                return Target != PowerFXTarget.Center;
            }
        }
        private bool isArea
        {
            get
            {
                // The four "all" targets count as areas, and only for them does the inspector
                // offer ExcludeCenter.
                return Target == PowerFXTarget.TargetAllAllies
                    || Target == PowerFXTarget.TargetAllEnemies
                    || Target == PowerFXTarget.TargetAllHex
                    || Target == PowerFXTarget.TargetAllHexesExpeding;
            }
        }
    }

    public enum PowerFXTarget
    {
        Personal,
        Target,
        TargetAllHex,
        TargetAllHexesExpeding,
        TargetAllEnemies,
        TargetAllAllies,
        IfHit,
        IfMiss,
        Center
    }

    public enum PowerFxCastType
    {
        Normal,
        AllHexes,
        AllHexesExpeding
    }
    #endregion

    /// <summary>
    /// Empties the cache so the next GetToolTip call regenerates the text with the current upgrade,
    /// weapon and phase.
    /// </summary>
    public void ResetGeneratedTooltip()
    {
        generatedToolTip = null;
    }

    /// <summary>
    /// Chooses a base text, appends a phase-specific upgrade section, and then always appends the
    /// cooldown, target, modified range and radius line.
    /// </summary>
    private void GenerateTooltip(TurnManager.TurnPhases PowerPhase)
    {
        // The first spreadsheet row whose power name equals Name supplies the description, and
        // this skips the effect walk entirely.
        var cell = Google2u.PowerTooltips.Instance.Rows.FirstOrDefault(x => x._PowerName == Name);
        if (cell != null)
        {
            generatedToolTip = "[b]" + Name + "[/b]\n" + cell._English;
        }
        else
        {
            Debug.LogWarning("Using autogeneration tooltip for " + Name);
            // Starts empty because getEffectToolTip appends to this same field rather than
            // returning a string.
            generatedToolTip = string.Empty;
            for (int i = 0; i < Effects.Length; i++)
            {
                getEffectToolTip(Effects[i]);
            }
            // Every effect ends with "; ", so trimming removes the last separator and Replace
            // breaks the rest into lines. "A; B; " becomes "A; B" and then "A;\n B".
            generatedToolTip = "[b]" + Name + "[/b]\n" + generatedToolTip.Trim(' ', ';').Replace(";", ";\n");
        }
        if (PowerPhase == TurnManager.TurnPhases.Utility)
        {
            // Zero means no upgrade, so nothing is appended. Otherwise the localization key is
            // built from Name and the upgrade number.
            if (currentMiscUpgrade != 0)
            {
                generatedToolTip += "\n\n[F5D820]" + Localization.Get("Upgrade_" + Name + "_" + currentMiscUpgrade) + "[-]";
            }

        }
        else if (PowerPhase == TurnManager.TurnPhases.Attack)
        {
            if (TurnManager.CurrentPlayer.CurrentWeapon != null
                && TurnManager.CurrentPlayer.CurrentWeapon.CurrentActiveUpgrades != null
                && TurnManager.CurrentPlayer.CurrentWeapon.CurrentActiveUpgrades.Count != 0)
            {
                generatedToolTip += "\n\n[F5D820]";
                // Each upgrade tooltip is preceded by a newline, and every upgrade except the last
                // is followed by another newline. Two upgrades X and Y give "\nX\n\nY" inside the
                // colored block.
                for (int index = 0; index < TurnManager.CurrentPlayer.CurrentWeapon.CurrentActiveUpgrades.Count; index++)
                {
                    WeaponUpgradeOption currentUpgrade = TurnManager.CurrentPlayer.CurrentWeapon.CurrentActiveUpgrades[index];
                    generatedToolTip += string.Format("\n{0}", currentUpgrade.ToolTip);
                    if (index + 1 != TurnManager.CurrentPlayer.CurrentWeapon.CurrentActiveUpgrades.Count)
                        generatedToolTip += "\n";
                }
                generatedToolTip += "[-]";
            }
        }
        generatedToolTip += string.Format("\n\n冷却 = {0}, 目标 = {1},\n范围 = {2}, 半径 = {3}",
                    this.CoolDown,



                    this.Target.ToString(),
                    this.ModifiedRange,
                    this.Radious.ToString());
    }

    /// <summary>
    /// Appends one effect's text to generatedToolTip and recurses into nested effects. It passes
    /// the current effect as sender so that children can compare their alliance with it.
    /// </summary>
    private void getEffectToolTip(EffectBase p, EffectBase sender = null)
    {
        if (p.ToSelf)
            generatedToolTip += "对自己";
        else
        {
            // The ally or enemy prefix is written for a top-level effect, or for a child whose
            // alliance differs from its parent's. Nested effects on the same side therefore do not
            // repeat it. A self-targeted effect gets its own prefix whatever the parent is.
            if (sender == null || sender.Allience != p.Allience)
            {
                if (p.Allience == PowerAllience.Ally)
                    generatedToolTip += "对盟友";
                else if (p.Allience == PowerAllience.Enemy)
                    generatedToolTip += "对敌人";
            }
        }

        // This is an else-if chain, so only the first type test that matches writes the main text
        // for an effect.
        if (p is DamageEffect)
        {
            var BasePower = p as DamageEffect;

            generatedToolTip += string.Format("造成{0}伤害", BasePower.Amonth);
            // Critical effects are followed by their own "; ", and hit effects are appended after
            // them in the same sentence.
            if (BasePower.CriticalEffects.Length != 0)
            {
                generatedToolTip += ",\nif critical ";
                for (int j = 0; j < BasePower.CriticalEffects.Length; j++)
                {
                    getEffectToolTip(BasePower.CriticalEffects[j], p);
                }
                generatedToolTip += "; ";
            }
            if (BasePower.HitEffects.Length != 0)
            {
                generatedToolTip += ",\nif hits ";
                for (int j = 0; j < BasePower.HitEffects.Length; j++)
                {
                    getEffectToolTip(BasePower.HitEffects[j], p);
                }
            }
        }
        else if (p is IfConditionEffect)
        {
            var BasePower = p as IfConditionEffect;
            generatedToolTip += "if target has " + BasePower.Prerequisite + " then\n";
            foreach (EffectBase effect in (p as IfConditionEffect).Effects)
            {
                getEffectToolTip(effect, p);
            }
        }
        else if (p is IfRaceEffect)
        {
            var BasePower = p as IfRaceEffect;
            generatedToolTip += "if target is " + BasePower.RaceToHit.ToStringFast() + " then\n";
            foreach (EffectBase effect in BasePower.Effects)
            {
                getEffectToolTip(effect, p);
            }
        }
        else if (p is IfHealthEffect)
        {
            var BasePower = p as IfHealthEffect;
            generatedToolTip += string.Format("If target health is {0} than {1} than\n", BasePower.Type, BasePower.Percentage);
            foreach (EffectBase effect in (p as IfHealthEffect).Effects)
            {
                getEffectToolTip(effect, p);
            }
        }
        else if (p is HealEffect)
        {
            var BasePower = p as HealEffect;

            generatedToolTip += string.Format("治疗 {0} 点HP", BasePower.Amonth);
        }
        else if (p is ApplyEffect)
        {
            var BasePower = p as ApplyEffect;
            generatedToolTip += string.Format("施加 {1} 层{0} ", BasePower.ConditionType, BasePower.StackCount);
        }
        else if (p is RemoveEffect)
        {
            var BasePower = p as RemoveEffect;
            generatedToolTip += string.Format("移除{0}",
                        BasePower.ConditionType);
        }
        else if (p is RemoveRandomEffect)
        {
            var BasePower = p as RemoveRandomEffect;
            generatedToolTip += string.Format("移除{0} {1}", BasePower.Amonth, (BasePower.IsBuff ? "buff" : "debuff") + (BasePower.Amonth == 1 ? string.Empty : "s"));
        }
        else if (p is TransferRandomEffect)
        {
            var BasePower = p as TransferRandomEffect;
            generatedToolTip += string.Format("转移{0} {1}到目标", BasePower.Amonth, (BasePower.IsBuff ? "buff" : "debuff") + (BasePower.Amonth == 1 ? string.Empty : "s"));
        }
        else if (p is PushEffect)
        {
            var BasePower = p as PushEffect;
            generatedToolTip += "击退目标" + BasePower.Amonth + " tiles";
        }
        else if (p is PullEffect)
        {
            var BasePower = p as PullEffect;
            generatedToolTip += "拉扯目标" + BasePower.Amonth + " tiles";
        }
        else if (p is SwapEffect)
        {
            generatedToolTip += "与目标交换位置";
        }
        else if (p is LeapEffect)
        {
            generatedToolTip += "跳至目标区格";
        }
        else if (p is TeleportEffect)
        {
            generatedToolTip += "传送至目标格子";
        }
        else if (p is ChargeEffect)
        {
            generatedToolTip += "冲锋至目标方向";
        }
        else if (p is AfterBurnerEffect)
        {
            generatedToolTip += "移动至目标区格的同时，对每个区格施加：";
        }
        // This test sits outside the chain, so any movement effect appends its after-move effects
        // after its main text.
        if (p is MovementEffectBase
            && (p as MovementEffectBase).AfterMoveEffects.Length != 0)
        {
            var BasePower = p as MovementEffectBase;
            // AfterBurnerEffect gets no connector here, because its own text leads directly into
            // the per-hex effects.
            if(!(p is AfterBurnerEffect))
                generatedToolTip += " than ";
            foreach (EffectBase effect in BasePower.AfterMoveEffects)
            {
                getEffectToolTip(effect, p);
            }
        }
        // This is also outside the chain, so the cast chance is appended after whatever the
        // effect's type wrote.
        if (p is EffectBaseWithCastChance)
        {
            var BasePower = p as EffectBaseWithCastChance;

            // A chance of exactly 100 prints nothing.
            var caschance = BasePower.CastChance;
            if (caschance != 100)
                generatedToolTip += string.Format("%{0}几率", caschance);
        }

        // This separator ends every effect, nested ones included, so GenerateTooltip's
        // trim-and-replace puts each effect on its own line.
        generatedToolTip += "; ";

    }

    /// <summary>
    /// Returns each upgrade number referenced in the effect tree once, in depth-first order of
    /// first appearance. An empty Effects array gives an empty list.
    /// </summary>
    public List<int> GetUpgradeNoList()
    {
        List<int> list = new List<int>();
        foreach (var item in Effects)
        {
            getMiscUpgradeCount(item, list);
        }
        return list;
    }

    /// <summary>
    /// Walks the tree like getEffectToolTip but only collects numbers, and it skips duplicates with
    /// a Contains check. Upgrade numbers come from IfHealthEffect and cast-chance UpgradeOptions
    /// and from IfUpgradeEffect.UpgradeNo. RangeUpgrades is not read here.
    /// </summary>
    void getMiscUpgradeCount(EffectBase p, List<int> upgradeList)
    {
        if (p is DamageEffect)
        {
            var BasePower = p as DamageEffect;
            if (BasePower.CriticalEffects.Length != 0)
            {
                for (int j = 0; j < BasePower.CriticalEffects.Length; j++)
                {
                    getMiscUpgradeCount(BasePower.CriticalEffects[j], upgradeList);
                }
            }
            if (BasePower.HitEffects.Length != 0)
            {
                for (int j = 0; j < BasePower.HitEffects.Length; j++)
                {
                    getMiscUpgradeCount(BasePower.HitEffects[j], upgradeList);
                }
            }
        }
        else if (p is IfConditionEffect)
        {
            foreach (EffectBase effect in (p as IfConditionEffect).Effects)
            {
                getMiscUpgradeCount(effect, upgradeList);
            }
        }
        else if (p is IfHealthEffect)
        {
            var BasePower = p as IfHealthEffect;
            // IfHealthEffect upgrade options are collected before its child effects, so the
            // parent's numbers come first in the list.
            if (BasePower.UpgradeOptions != null)
                foreach (UpgradedPercentage percentUp in BasePower.UpgradeOptions)
                    if (!upgradeList.Contains(percentUp.UpgradeNo))
                        upgradeList.Add(percentUp.UpgradeNo);
            foreach (EffectBase effect in (p as IfHealthEffect).Effects)
            {
                getMiscUpgradeCount(effect, upgradeList);
            }
        }
        else if (p is IfUpgradeEffect)
        {
            var BasePower = p as IfUpgradeEffect;
            // The condition's own upgrade number is added even when none of its child effects
            // reference an upgrade.
            if (!upgradeList.Contains(BasePower.UpgradeNo))
                upgradeList.Add(BasePower.UpgradeNo);
            foreach (EffectBase effect in (p as IfUpgradeEffect).Effects)
            {
                getMiscUpgradeCount(effect, upgradeList);
            }
        }
        else if (p is IfRaceEffect)
        {
            foreach (EffectBase effect in (p as IfRaceEffect).Effects)
            {
                getMiscUpgradeCount(effect, upgradeList);
            }
        }
        else if (p is EffectBaseWithCastChance)
        {
            var BasePower = p as EffectBaseWithCastChance;
            if (BasePower.UpgradeOptions != null)
                foreach (UpgradedPercentage percentUp in BasePower.UpgradeOptions)
                    if (!upgradeList.Contains(percentUp.UpgradeNo))
                        upgradeList.Add(percentUp.UpgradeNo);
        }
        // As in getEffectToolTip, after-move effects are walked for every movement effect,
        // whichever branch above ran.
        if (p is MovementEffectBase
        && (p as MovementEffectBase).AfterMoveEffects.Length != 0)
        {
            var BasePower = p as MovementEffectBase;
            foreach (EffectBase effect in BasePower.AfterMoveEffects)
            {
                getMiscUpgradeCount(effect, upgradeList);
            }
        }
    }

}
