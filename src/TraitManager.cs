/*
 * Holds the trait, trinket and persona databases and runs them during battle. Static event methods
 * such as Hit, Heal and CharApplyCondition each call CheckTriggers with one trigger type.
 * CheckTriggers scans one character's CharacterUpgrades for upgrades whose trigger has exactly
 * that type, applies the cooldown and per-turn locks, asks the trigger to accept the event, rolls
 * Percentage and runs the Action. No event method dispatches Aura; the static modifier queries
 * instead ask GetEffectedAuras which auras reach a character and fold their effects into a number
 * or flag. Awake must run before Trinkets or AllUpgrades is read.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FullInspector;
using Zalrinix.Hexagons;
using UnityEngine;

/// <summary>
/// Lives as a singleton through its base class; the static event and aura methods all reach the
/// per-instance state (CoolDownDic, TurnLock, TempTraitFX, coroutines) through Instance.
/// </summary>
public class TraitManager : SingletonWithFullInspector<TraitManager>
{
    #region Traits

    /// <summary>
    /// Vertical offset added to the character's position when the upgrade name is shown as floating
    /// text in PlayEffectOnCharHelper.
    /// </summary>
    private const float TraitTextUp = 1;

    /// <summary>
    /// Rebuilt in Awake as the concatenation of every class list plus the neutral list, so any
    /// value set in the inspector is replaced at startup.
    /// </summary>
    [HideInInspector]
    public Upgrade[] Trinkets;

    [InspectorDatabaseEditor]
    public Upgrade[] GuardianTrinklets = new Upgrade[0];
    [InspectorDatabaseEditor]
    public Upgrade[] FighterTrinklets = new Upgrade[0];
    [InspectorDatabaseEditor]
    public Upgrade[] WarlordTrinklets = new Upgrade[0];
    [InspectorDatabaseEditor]
    public Upgrade[] DruidTrinklets = new Upgrade[0];
    [InspectorDatabaseEditor]
    public Upgrade[] RangerTrinklets = new Upgrade[0];
    [InspectorDatabaseEditor]
    public Upgrade[] RogueTrinklets = new Upgrade[0];
    [InspectorDatabaseEditor]
    public Upgrade[] MonkTrinklets = new Upgrade[0];
    [InspectorDatabaseEditor]
    public Upgrade[] WizardTrinklets = new Upgrade[0];
    [InspectorDatabaseEditor]
    public Upgrade[] ClericTrinkets = new Upgrade[0];
    [InspectorDatabaseEditor]
    public Upgrade[] NeturalTrinkets = new Upgrade[0];
    [InspectorDatabaseEditor]
    public Upgrade[] MonsterTraits;
    [InspectorDatabaseEditor]
    public Upgrade[] Personas;
    /// <summary>
    /// Maps an upgrade to the last turn on which it stays blocked; CheckTriggers adds an entry
    /// after a successful activation and removes it once the current turn has passed that value.
    /// Keys are Upgrade references, so two characters holding the same Upgrade object share one
    /// entry.
    /// </summary>
    public Dictionary<Upgrade, int> CoolDownDic = new Dictionary<Upgrade, int>();

    /// <summary>
    /// Fallback effect prefab, spawned when an upgrade has no FxPref of its own; its child
    /// SpriteRenderer is given the upgrade's Icon.
    /// </summary>
    public PowerFXHandle TempTraitFX;
    /// <summary>
    /// Returns the inspector list for a class by reference, so edits to the returned array change
    /// the database. Classes not listed here, and the neutral list, give null, so callers must
    /// handle a null result.
    /// </summary>
    public Upgrade[] GetTrinkletListForClass(AnimatedClassType chr)
    {
        switch (chr)
        {
            case AnimatedClassType.Fighter: return FighterTrinklets;
            case AnimatedClassType.Guardian: return GuardianTrinklets;
            case AnimatedClassType.Warlord: return WarlordTrinklets;
            case AnimatedClassType.Druid: return DruidTrinklets;
            case AnimatedClassType.Ranger: return RangerTrinklets;
            case AnimatedClassType.Rogue: return RogueTrinklets;
            case AnimatedClassType.Monk: return MonkTrinklets;
            case AnimatedClassType.Wizard: return WizardTrinklets;
            case AnimatedClassType.Cleric: return ClericTrinkets;
            default: return null;
        }
    }

    /// <summary>
    /// Editor helper: appends a shallow copy of the last persona. Last() throws if Personas is
    /// empty. The copy shares its Trigger, Action, Icon and FxPref objects with the original, so
    /// editing one of those nested objects changes both personas.
    /// </summary>
    [InspectorButton]
    public void CloneLastPersona()
    {
        var l = Personas.ToList();
        l.Add(l.Last().GetClone());
        Personas = l.ToArray();
    }

    /// <summary>
    /// Copies the Personas array into MonsterTraits; the array is new but its Upgrade entries are
    /// the same objects, so later edits to a persona also show in the monster list.
    /// </summary>
    [InspectorButton]
    public void ClonePersonaToMonster()
    {
        MonsterTraits = Personas.ToArray();
    }

    /// <summary>
    /// base.Awake runs first so the singleton is registered before the lists are processed.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();


        // Each class list is stamped with its own class, overwriting whatever
        // ClassesThatCanUseThis was set in the inspector; the neutral list is not stamped and
        // keeps its inspector value.
        AssignClasses(GuardianTrinklets, AnimatedClassType.Guardian);
        AssignClasses(FighterTrinklets, AnimatedClassType.Fighter);
        AssignClasses(WarlordTrinklets, AnimatedClassType.Warlord);
        AssignClasses(DruidTrinklets, AnimatedClassType.Druid);
        AssignClasses(RangerTrinklets, AnimatedClassType.Ranger);
        AssignClasses(RogueTrinklets, AnimatedClassType.Rogue);
        AssignClasses(MonkTrinklets, AnimatedClassType.Monk);
        AssignClasses(ClericTrinkets, AnimatedClassType.Cleric);
        AssignClasses(WizardTrinklets, AnimatedClassType.Wizard);
        // Order of the combined array is Guardian, Fighter, Warlord, Druid, Ranger, Rogue, Monk,
        // Wizard, Cleric, then neutral. Anything indexing into Trinkets depends on this order and
        // on the list lengths.
        Trinkets = GuardianTrinklets.Concat(FighterTrinklets).Concat(WarlordTrinklets).Concat(DruidTrinklets).Concat(RangerTrinklets).Concat(RogueTrinklets).Concat(MonkTrinklets).Concat(WizardTrinklets).Concat(ClericTrinkets).Concat(NeturalTrinkets).ToArray();
    }

    /// <summary>
    /// Every upgrade in the list receives the same one-element array instance, so changing that
    /// array through one upgrade would change it for the whole list.
    /// </summary>
    private void AssignClasses(Upgrade[] list, AnimatedClassType chr)
    {
        var l = new[] { chr };
        foreach (Upgrade u in list)
        {
            u.ClassesThatCanUseThis = l;
        }
    }
    #endregion Traits

    #region Structures

    /// <summary>
    /// One trait, trinket or persona entry: display data, usage restrictions, an optional trigger
    /// deciding when it reacts and an optional action deciding what it does. When Trigger is an
    /// Aura, the aura's EffectList is used instead of Action and CoolDown.
    /// </summary>
    [System.Serializable]
    public class Upgrade
    {
        public string ID;
        public string Name;
        public string Tooltip;
        public Sprite Icon;
        public Sprite IconSmall;
        public AnimatedClassType[] ClassesThatCanUseThis;
        public Race[] RacesThatCanUseThis;
        [InspectorRange(0, 100)]
        public int Percentage = 100;
        [InspectorShowIf("showAction")]
        public int CoolDown;
        public TriggerBase Trigger;
        [InspectorShowIf("showAction")]
        public Action Action;
        public PowerFXHandle FxPref;
        /// <summary>
        /// Inspector-only switch: CoolDown and Action are hidden when the trigger is exactly an
        /// Aura, since auras work through their EffectList.
        /// </summary>
        bool showAction { get { return Trigger == null || Trigger.GetType() != typeof(Aura); } }
        /// <summary>
        /// Direct activation path that skips cooldowns, TurnLock and the trigger check; it only
        /// rolls Percentage, using the same 1 to 100 rule as CheckTriggers.
        /// </summary>
        public void DoTheAction(CharMainHandle target, CharMainHandle owner)
        {
            if (Random.Range(1, 101) <= Percentage)
                Action.DoActionOnTarget(target, owner);
        }

        /// <summary>
        /// Shallow copy: value fields are duplicated, while Trigger, Action, sprites and the class
        /// and race arrays stay shared with the source.
        /// </summary>
        public Upgrade GetClone()
        {
            return MemberwiseClone() as Upgrade;
        }

        /// <summary>
        /// Produces the name wrapped in bold markup on its own line, followed by the tooltip text.
        /// </summary>
        public string GetTooltipWithName()
        {
            return "[b]" + Name + "[/b]\n" + Tooltip;
        }
    }

    /// <summary>
    /// Evaluated lazily on each enumeration, so it reflects the arrays as they are at that moment;
    /// Trinkets is null until Awake has run.
    /// </summary>
    public IEnumerable<Upgrade> AllUpgrades { get { return Trinkets.Concat(Personas).Concat(MonsterTraits); } }

    public enum TraitSlotTypes
    {
        Weapon,
        Primary,
        Secondary,
        Trinkets
    }
    #endregion

    #region Triggers

    /// <summary>
    /// Central dispatcher. It does nothing outside the battle state. Matching uses GetType()
    /// equality, so an upgrade whose trigger is a subclass of the requested type is not picked up;
    /// HitGuyWithoutCondition, for example, needs its own dispatch even though it derives from
    /// HitGuyWithCondition.
    /// </summary>
    void CheckTriggers(System.Type Type, CharMainHandle sender, CharMainHandle PowerTarget = null, object data = null)
    {
        if (UIManager.CurrentState != UIManager.GameState.Battle) return;
        // Iterates by index with Count read each pass, so the loop follows the list as it stands
        // when each step starts.
        for (int i = 0; i < sender.CharacterUpgrades.Count; i++)
        {
            Upgrade u = sender.CharacterUpgrades[i];

            if (u.Trigger == null) continue;

            if (u.Trigger.GetType() == Type)
            {
                // Cooldown check: an entry of 7 blocks the upgrade on every turn up to and
                // including 7. The entry is removed on the first later turn, and the upgrade may
                // then fire again.
                if (CoolDownDic.ContainsKey(u))
                {
                    if (CoolDownDic[u] >= SaveGameManager.Data.CurrentTurn)
                        continue;

                    CoolDownDic.Remove(u);
                }

                // TurnLock holds every upgrade that has fired and has not been released yet;
                // entries are only added here, so a locked upgrade stays silent until something
                // clears the dictionary.
                if (TurnLock.ContainsKey(u))
                    continue;

                if (u.Trigger == null || u.Action == null) continue;

                // The trigger's own check may roll dice of its own (TriggerToRaceBase), and the
                // Percentage roll below comes on top of that, so the overall chance is the product
                // of both.
                if (u.Trigger.CheckTrigger(sender, PowerTarget, data))
                {
                    int Dice = Random.Range(1, 101);
                    int Chance = u.Percentage;

                    if (SingletonWithFullInspector<GameSettings>.Instance.PrintBattleDebug && Chance != 100)
                        print("Trinket Chance: Chance: " + Chance + " Dice: " + Dice);

                    if (Dice <= Chance)
                    {
                        // The lock is taken before the action runs. Any trigger check started from
                        // inside the action therefore already sees this upgrade as locked and
                        // cannot fire it again recursively.
                        TurnLock.Add(u, 0);
                        u.Action.DoActionOnTarget(PowerTarget, sender, data);
                        
                        // The cooldown is stored as an absolute turn: firing on turn 5 with
                        // CoolDown 2 stores 7, which blocks turns 5 to 7. The Add cannot collide,
                        // because an existing entry either caused a continue above or was removed.
                        if(u.CoolDown!=0)
                            CoolDownDic.Add(u, SaveGameManager.Data.CurrentTurn + u.CoolDown);

                        PlayEffectOnChar(sender, u);
                        print("Trinket activated : " + u.Name);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Upgrades that have fired, keyed by reference. The int value is always 0 here; only the
    /// presence of the key is used.
    /// </summary>
    public Dictionary<Upgrade, int> TurnLock = new Dictionary<Upgrade, int>();

    /// <summary>
    /// The victim's side is checked first, with roles swapped so the victim is the sender and the
    /// attacker is its PowerTarget; then the attacker's OnCriticalHit upgrades run.
    /// </summary>
    public static void CriticalHit(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        GettingCriticalHit(PowerTarget, sender);
        Instance.CheckTriggers(typeof(OnCriticalHit), sender, PowerTarget);
    }

    private static void GettingCriticalHit(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(OnGettingHitCritical), sender, PowerTarget);
    }

    public static void Miss(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(OnMiss), sender, PowerTarget);
    }
    /// <summary>
    /// Order matters: the attacker's hit triggers come first, then kill triggers if the target's
    /// health has dropped to zero or below, then the victim's OnGettingHit with roles swapped, and
    /// finally the same-target hit counter. The victim's getting-hit check still runs when the hit
    /// killed it.
    /// </summary>
    public static void Hit(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(OnHit), sender, PowerTarget);
        Instance.CheckTriggers(typeof(HitGuyWithCondition), sender, PowerTarget);
        Instance.CheckTriggers(typeof(HitGuyWithoutCondition), sender, PowerTarget);

        if (PowerTarget.CurrentHealth <= 0)
        {
            KilledEnemy(sender, PowerTarget);
        }

        GettingHit(PowerTarget, sender);
        CharOn3thHitToSameTarget(sender, PowerTarget);
    }
    /// <summary>
    /// The healer's OnHeal is checked with the healed character as target; then the healed
    /// character's OnGettingHealed is checked with roles swapped.
    /// </summary>
    public static void Heal(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(OnHeal), sender, PowerTarget);
        Instance.CheckTriggers(typeof(OnGettingHealed), PowerTarget, sender);
    }
    public static void UseSkill(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(OnUseSkill), sender, PowerTarget);
    }
    private static void GettingHit(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(OnGettingHit), sender, PowerTarget);
    }

    public static void GettingMissed(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(OnGettingMissed), sender, PowerTarget);
    }

    public static void GettingHitMelee(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(OnGettingHitMelee), sender, PowerTarget);
    }

    public static void GettingHitRanged(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(OnGettingHitRanged), sender, PowerTarget);
    }
    /// <summary>
    /// After the killer's KillingAnEnemy check, every character reacts by side. Those on the dead
    /// character's side, including the dead one itself, get OnAllyDead; all others, including the
    /// killer, get OnFoeDead. In both cases the dead character is the PowerTarget.
    /// </summary>
    private static void KilledEnemy(CharMainHandle sender, CharMainHandle DeadTarget)
    {
        Instance.CheckTriggers(typeof(KillingAnEnemy), sender, DeadTarget);

        //Trigger with cond that affect characters on dead triggers
        foreach (CharMainHandle c in TurnManager.Instance.AllCharacters)
        {
            if (DeadTarget.SaveData.CharSide == c.SaveData.CharSide) CharOnAllyDead(c, DeadTarget);
            else CharOnFoeDead(c, DeadTarget);
        }
    }
    private static void CharOnAllyDead(CharMainHandle sender, CharMainHandle DeadTarget)
    {
        Instance.CheckTriggers(typeof(OnAllyDead), sender, DeadTarget);
    }
    private static void CharOnFoeDead(CharMainHandle sender, CharMainHandle DeadTarget)
    {
        Instance.CheckTriggers(typeof(OnFoeDead), sender, DeadTarget);
    }

    /// <summary>
    /// Only runs in the scene with that exact name. The changed character checks its own
    /// thresholds, then each other character on its side checks IfHealthLowerThanOnAlly, acting as
    /// sender with the changed character as PowerTarget. The aura stat cache is then cleared,
    /// because health-based aura controls may now give different results.
    /// </summary>
    public static void HealthChanged(CharMainHandle sender)
    {
        if (Application.loadedLevelName != "04Game")
            return;

        Instance.CheckTriggers(typeof(IfHealthLowerThan), sender);
        Instance.CheckTriggers(typeof(IfHealthHigherThan), sender);
        var allies = TurnManager.Instance.AllCharacters.Where(x => x != sender && x.SaveData.CharSide == sender.SaveData.CharSide);
        foreach (var chr in allies)
        {
            Instance.CheckTriggers(typeof(IfHealthLowerThanOnAlly), chr, sender);
        }
        ClearAuraCache();
    }

    public static void CharTurnStarted(CharMainHandle sender)
    {
        Instance.CheckTriggers(typeof(TurnStart), sender);
    }

    public static void CharPhaseEnd(CharMainHandle sender)
    {
        Instance.CheckTriggers(typeof(PhaseEnd), sender);
    }

    public static void CharUsedUtil(CharMainHandle sender)
    {
        Instance.CheckTriggers(typeof(UseUtility), sender);
    }
    
    public static void CharUsedUtilityTargetOnlyOnAlly(CharMainHandle sender,CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(UseUtilityTargetOnlyOnAlly), sender , PowerTarget);
    }

    /// <summary>
    /// Checked for both sides: the mover's DoingPushPull with the moved character as target, then
    /// the moved character's GettingPushPull with the mover as target.
    /// </summary>
    public static void UsingPushPull(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(DoingPushPull), sender, PowerTarget);
        Instance.CheckTriggers(typeof(GettingPushPull), PowerTarget, sender);
    }

    /// <summary>
    /// The ConditionType is resolved to a Condition so the condition triggers receive it as data.
    /// The caster checks ApplyCondition, the receiver checks GetCondition with roles swapped, and
    /// then every character checks one of the casting triggers with itself as sender and the caster
    /// as PowerTarget.
    /// </summary>
    public static void CharApplyCondition(CharMainHandle sender, CharMainHandle PowerTarget, ConditionType cond)
    {
        Condition c = ConditionManager.GetConditionByType(cond);
        Instance.CheckTriggers(typeof(ApplyCondition), sender, PowerTarget, c);
        Instance.CheckTriggers(typeof(GetCondition), PowerTarget, sender,c);

        foreach (CharMainHandle x in TurnManager.Instance.AllCharacters)
        {
            // The caster itself is on its own side, so it also receives OnFriendCastingCondition;
            // a Target of ToSelf on that trigger matches exactly this case.
            if (sender.SaveData.CharSide == x.SaveData.CharSide) CharOnFriendCastingCondition(x, sender, c);
            else CharOnEnemyCastingCondition(x, sender, c);
        }
    }
    /// <summary>
    /// The character that lost the condition is the sender; the condition is passed as data so
    /// ConditionTrigger can match it.
    /// </summary>
    public static void CharOnConditionRemovedFromYou(CharMainHandle sender, CharMainHandle PowerTarget, ConditionType cond)
    {
        Condition c = ConditionManager.GetConditionByType(cond);
        Instance.CheckTriggers(typeof(OnConditionRemovedFromYou), sender, PowerTarget, c);
    }
    private static void CharOnFriendCastingCondition(CharMainHandle sender, CharMainHandle PowerTarget, Condition cond)
    {
        Instance.CheckTriggers(typeof(OnFriendCastingCondition), sender, PowerTarget, cond);
    }

    private static void CharOnEnemyCastingCondition(CharMainHandle sender, CharMainHandle PowerTarget, Condition cond)
    {
        Instance.CheckTriggers(typeof(OnEnemyCastingCondition), sender, PowerTarget, cond);
    }

    public static void CharOn3thHitToSameTarget(CharMainHandle sender, CharMainHandle PowerTarget)
    {
        Instance.CheckTriggers(typeof(On3thHitToSameTarget), sender, PowerTarget);
    }
   
    /// <summary>
    /// Per attacker, the last target hit and a running hit count, used only by
    /// On3thHitToSameTarget. It is static and created on first use, so counts carry over between
    /// battles until the same attacker hits again.
    /// </summary>
    static Dictionary<CharMainHandle, Pair<CharMainHandle, int>> Hit3Dic;

    #region Triggger Classes
    /// <summary>
    /// Base of every trigger. The default check accepts every event, so a plain subclass fires
    /// whenever its event is dispatched, subject to cooldown, lock and Percentage.
    /// </summary>
    public abstract class TriggerBase
    {
        public virtual bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            return true;
        }
    }

    /// <summary>
    /// Never matched by CheckTriggers; GetEffectedAuras reads it to decide which characters within
    /// Range, of the chosen side, are affected. ControlList entries must all pass, and EffectList
    /// entries are read by the static modifier methods.
    /// </summary>
    public class Aura : TriggerBase
    {
        public int Range;
        public PowerAllience Allience;
        [InspectorShowIf("ignoreHero")]
        public bool IgnoreHeroes;
        public AuraActionBase[] EffectList;
        public AuroControlBase[] ControlList;
        /// <summary>
        /// Inspector-only: the IgnoreHeroes toggle is shown for ally and both-side auras and hidden
        /// for enemy-only auras.
        /// </summary>
        bool ignoreHero { get { return Allience != PowerAllience.Enemy; } }
    }

    /// <summary>
    /// Adds optional filters on top of the event. Race and gender are tested on PowerTarget, flora
    /// on the current background, and the two chance rolls use the sender's state. Every enabled
    /// filter must pass.
    /// </summary>
    public abstract class TriggerToRaceBase : TriggerBase
    {   
        public bool CheckForRace;
        [InspectorShowIf("CheckForRace")]
        public Race AgainstRace;

        public bool CheckForGender;
        [InspectorShowIf("CheckForGender")]
        public bool isMale;

        public bool CheckForFlora;
        [InspectorShowIf("CheckForFlora")]
        public FloraTypes flora;

        public bool ChanceByBuff;
        [InspectorShowIf("ChanceByBuff")]
        public int BaseChanceForBuff;
        [InspectorShowIf("ChanceByBuff")]
        public int ChancePerBuff;

        public bool ChanceByHealthLost;
        [InspectorShowIf("ChanceByHealthLost")]
        public int BaseChanceForHealth;
        [InspectorShowIf("ChanceByHealthLost")]
        public int ChancePerHealthLost;

        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            if (CheckForRace && AgainstRace != PowerTarget.Stats.race) return false;
            if (CheckForGender && PowerTarget.Stats.isMale != isMale) return false;
            if (CheckForFlora && BackgroundManager.Instance.CurrentFlora != flora) return false;
            // Chance grows with the sender's active buffs: base 20, 10 per buff and 3 buffs give
            // 50, so rolls 1 to 50 pass. The roll is independent of the upgrade's own Percentage
            // roll.
            if (ChanceByBuff)
            {
                var dice = Random.Range(1, 101);
                var chance = BaseChanceForBuff + ChancePerBuff * sender.ActiveConditons.Where(x => x.ConditionApplied.IsBuff).Count();
                if (dice > chance) return false;
            }
            // Chance grows with health lost: base 5, 2 per point, MaxHealth 100 and CurrentHealth
            // 80 give 5 + 2 × 20 = 45.
            if (ChanceByHealthLost)
            {
                var dice = Random.Range(1, 101);
                var chance = BaseChanceForHealth + ChancePerHealthLost * (sender.MaxHealth - sender.CurrentHealth);
                if (dice > chance) return false;
            }
            return true;
        }
    }

    public class OnHit : TriggerToRaceBase { }
    public class OnUseSkill : TriggerToRaceBase { }
    public class OnCriticalHit : TriggerToRaceBase { }
    public class OnMiss : TriggerToRaceBase { }
    public class OnGettingHit : TriggerToRaceBase { }
    public class OnGettingHitCritical : TriggerToRaceBase { }
    public class OnGettingHitMelee : TriggerToRaceBase { }
    public class OnGettingHitRanged : TriggerToRaceBase { }
    public class OnGettingMissed : TriggerToRaceBase { }
    public class OnHeal : TriggerToRaceBase { }
    public class OnGettingHealed : TriggerToRaceBase { }

    /// <summary>
    /// True while the sender's health fraction is strictly below the threshold: 40 of 100 against
    /// 50 gives 0.4 &lt; 0.5, which passes, while exactly 50 of 100 does not.
    /// </summary>
    public class IfHealthLowerThan : TriggerBase
    {
        [InspectorRange(0, 100)]
        public int HealthPercentage = 50;
        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            return (float)sender.CurrentHealth / sender.MaxHealth < (float)HealthPercentage / 100f;
        }
    }

    /// <summary>
    /// Complement of IfHealthLowerThan for the same threshold, since it uses &gt;=: exactly half
    /// health passes at 50.
    /// </summary>
    public class IfHealthHigherThan : TriggerBase
    {
        [InspectorRange(0, 100)]
        public int HealthPercentage = 50;
        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            return (float)sender.CurrentHealth / sender.MaxHealth >= ((float)HealthPercentage / 100f);
        }
    }

    /// <summary>
    /// Same test as IfHealthLowerThan but on PowerTarget, which HealthChanged sets to the ally
    /// whose health changed.
    /// </summary>
    public class IfHealthLowerThanOnAlly : TriggerBase
    {
        [InspectorRange(0, 100)]
        public int HealthPercentage = 50;
        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            return (float)PowerTarget.CurrentHealth / PowerTarget.MaxHealth < (float)HealthPercentage / 100f;
        }
    }

    public class TurnStart : TriggerBase { }
    public class UseUtility : TriggerBase { }

    public class UseUtilityTargetOnlyOnAlly : TriggerBase { }
    public class PhaseEnd : TriggerBase { }
    public class KillingAnEnemy : TriggerToRaceBase { }
    public class DoingPushPull : TriggerToRaceBase { }
    public class GettingPushPull : TriggerToRaceBase { }

    /// <summary>
    /// Matches the Condition passed as data, after the TriggerToRaceBase filters and rolls. The
    /// data argument is cast first, so this check is meant for the condition events only. A
    /// ConditionGroup value not handled below falls through and accepts.
    /// </summary>
    public abstract class ConditionTrigger : TriggerToRaceBase
    {
        public enum ConditionTarget
        {
            ToSelf,
            Enemies,
            Allies,
            All
        }

        public bool UseConditionGroup;
        [InspectorShowIf("UseSingle")]
        public ConditionType condition;
        [InspectorShowIf("UseConditionGroup")]
        public ConditionGroup ConditionGroupToUse;

        bool UseSingle { get { return !UseConditionGroup; } }

        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            Condition c = (Condition)data;
            if (!base.CheckTrigger(sender, PowerTarget, data)) return false;
            if (!UseConditionGroup)
            {
                return condition == c.Type;
            }
            else
            {
                if (ConditionGroupToUse == ConditionGroup.All)
                {
                    return true;
                }
                else if (ConditionGroupToUse == ConditionGroup.Buff)
                {
                    return c.IsBuff;
                }
                else if (ConditionGroupToUse == ConditionGroup.Debuff)
                {
                    return !c.IsBuff;
                }
                else if (ConditionGroupToUse == ConditionGroup.Dot)
                {
                    // Damage-over-time group: bleeding, poison, burning, trauma and agony. The
                    // same list appears in HitGuyWithCondition and ConditionBaseIsMatched, so
                    // changing one means changing all three.
                    if (c.Type == ConditionType.Bleeding ||
                        c.Type == ConditionType.Poison ||
                        c.Type == ConditionType.Burning ||
                        c.Type == ConditionType.Trauma ||
                        c.Type == ConditionType.Agony)
                    {
                        return true;
                    }
                    return false;
                }
                else if (ConditionGroupToUse == ConditionGroup.MovementImpairing)
                {
                    if (c.Type == ConditionType.Immobilized ||
                        c.Type == ConditionType.Crippled)
                    {
                        return true;
                    }
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Checked on the caster; Target restricts who received the condition. ToSelf means the caster
    /// applied it to itself, Allies means another character of the same side, Enemies means the
    /// other side, and All accepts any receiver.
    /// </summary>
    public class ApplyCondition : ConditionTrigger
    {
        public ConditionTarget Target;

        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            if (!base.CheckTrigger(sender, PowerTarget, data)) return false;
            if (Target == ConditionTarget.ToSelf)
            {
                return sender == PowerTarget;
            }
            else if (Target == ConditionTarget.Allies)
            {
                return sender != PowerTarget && sender.SaveData.CharSide == PowerTarget.SaveData.CharSide;
            }
            else if (Target == ConditionTarget.Enemies)
            {
                return sender.SaveData.CharSide != PowerTarget.SaveData.CharSide;
            }
            return true;
        }
    }
    /// <summary>
    /// Checked on the receiver, with PowerTarget being the caster, so Caster classifies who applied
    /// the condition relative to the receiver.
    /// </summary>
    public class GetCondition : ConditionTrigger
    {
        public ConditionTarget Caster;

        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            if (!base.CheckTrigger(sender, PowerTarget, data)) return false;
            if (Caster == ConditionTarget.ToSelf)
            {
                return sender == PowerTarget;
            }
            else if (Caster == ConditionTarget.Allies)
            {
                return sender != PowerTarget && sender.SaveData.CharSide == PowerTarget.SaveData.CharSide;
            }
            else if (Caster == ConditionTarget.Enemies)
            {
                return sender.SaveData.CharSide != PowerTarget.SaveData.CharSide;
            }
            return true;
        }
    }

    /// <summary>
    /// Ignores data and all race and chance filters, because the base check is not called. It
    /// inspects the hit target's active conditions and accepts on the first one that fits the
    /// single condition or group. A target with no conditions always fails, even for group All.
    /// </summary>
    public class HitGuyWithCondition : ConditionTrigger
    {
        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            foreach (ConditionCoolDownPair cond in PowerTarget.ActiveConditons)
            {
                Condition c = cond.ConditionApplied;
                if (!UseConditionGroup)
                {
                    if (condition == c.Type)
                        return true;
                }
                else
                {
                    if (ConditionGroupToUse == ConditionGroup.All)
                    {
                        return true;
                    }
                    else if (ConditionGroupToUse == ConditionGroup.Buff)
                    {
                        if (c.IsBuff)
                            return true;
                    }
                    else if (ConditionGroupToUse == ConditionGroup.Debuff)
                    {
                        if (!c.IsBuff)
                            return true;
                    }
                    else if (ConditionGroupToUse == ConditionGroup.Dot)
                    {
                        if (c.Type == ConditionType.Bleeding ||
                            c.Type == ConditionType.Poison ||
                            c.Type == ConditionType.Burning ||
                            c.Type == ConditionType.Trauma ||
                            c.Type == ConditionType.Agony)
                        {
                            return true;
                        }
                    }
                    else if (ConditionGroupToUse == ConditionGroup.MovementImpairing)
                    {
                        if (c.Type == ConditionType.Immobilized ||
                            c.Type == ConditionType.Crippled)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }

    public class OnConditionRemovedFromYou : ConditionTrigger { }
    public class OnFriendCastingCondition : ConditionTrigger
    {
        public ConditionTarget Target;

        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            if (!base.CheckTrigger(sender, PowerTarget, data)) return false;
            if (Target == ConditionTarget.ToSelf)
            {
                return sender == PowerTarget;
            }
            else if (Target == ConditionTarget.Allies)
            {
                return sender != PowerTarget && sender.SaveData.CharSide == PowerTarget.SaveData.CharSide;
            }
            else if (Target == ConditionTarget.Enemies)
            {
                return sender.SaveData.CharSide != PowerTarget.SaveData.CharSide;
            }
            return true;
        }
    }

    public class OnEnemyCastingCondition : ConditionTrigger
    {
        public ConditionTarget Target;

        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            if (!base.CheckTrigger(sender, PowerTarget, data)) return false;
            if (Target == ConditionTarget.ToSelf)
            {
                return sender == PowerTarget;
            }
            else if (Target == ConditionTarget.Allies)
            {
                return sender != PowerTarget && sender.SaveData.CharSide == PowerTarget.SaveData.CharSide;
            }
            else if (Target == ConditionTarget.Enemies)
            {
                return sender.SaveData.CharSide != PowerTarget.SaveData.CharSide;
            }
            return true;
        }
    }

    /// <summary>
    /// Exact negation of HitGuyWithCondition: a target with no active conditions passes, and with
    /// group All only such a target passes.
    /// </summary>
    public class HitGuyWithoutCondition : HitGuyWithCondition
    {
        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            return !base.CheckTrigger(sender, PowerTarget, data);
        }
    }

    /// <summary>
    /// Runs only when CheckTriggers reaches it, that is, when an upgrade with this trigger is
    /// neither cooling down nor locked, so blocked hits are not counted. With two such upgrades on
    /// one attacker the shared per-attacker count advances twice per hit.
    /// </summary>
    public class On3thHitToSameTarget : TriggerBase
    {
        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            if (Hit3Dic == null) Hit3Dic = new Dictionary<CharMainHandle, Pair<CharMainHandle, int>>();
            if (Hit3Dic.ContainsKey(sender))
            {
                // The count is read for this attacker. Hitting the same target increments it and
                // fires on reaching 3, setting it back to 0; hitting another target records that
                // target with a count of 1.
                var x = Hit3Dic[sender];
                if (x.First == PowerTarget)
                {
                    x.Second++;
                    if (x.Second == 3)
                    {
                        x.Second = 0;
                        return true;
                    }
                }
                else
                {
                    x.First = PowerTarget;
                    x.Second = 1;
                }
            }
            else
            {
                Hit3Dic.Add(sender, new Pair<CharMainHandle, int>(PowerTarget, 1));
            }
            return false;
        }
    }
    public class OnAllyDead : TriggerBase { }
    public class OnFoeDead : TriggerBase { }
    #endregion end

    #endregion

    #region Actions
    /// <summary>
    /// Base of what an upgrade does once triggered. In CheckTriggers, target is the event's
    /// PowerTarget (possibly null), owner is the upgrade's holder and data is the event's extra
    /// object.
    /// </summary>
    public abstract class Action
    {
        public virtual void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data = null)
        {
        }
    }

    /// <summary>
    /// Applies Effect either to one character or to every character in a radius around it.
    /// Allience, relative to the owner, filters the radius case only.
    /// </summary>
    public class EffectAction : Action
    {
        public EffectRadious Radious;
        [InspectorShowIf("showAllience")]
        public PowerAllience Allience;
        public bool TargetOnItemOwner;
        public EffectBase[] Effect;
        bool showAllience { get { return Radious != EffectRadious.TargetOnly; } }
        public override void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data = null)
        {
            // Events without a target (turn start, phase end, health changes) fall back to the
            // owner; TargetOnItemOwner forces the owner in every case.
            if (target == null) target = owner;
            
            if(TargetOnItemOwner)
            {
                target = owner;
            }

            if (Radious == EffectRadious.TargetOnly)
            {
                owner.ApplyOutOfOrderEffectsToChar(target, Effect);
            }
            else
            {
                // The radius is measured from the target's hex. The effects are still applied by
                // the owner, so the owner counts as their source.
                foreach (HexTileHandler h in target.CurrentHex.GetPowerRadiousHexes(Radious, target.CurrentHex).ToArray())
                {
                    if (h.charInside != null)
                        if (Allience == PowerAllience.Both || (Allience == PowerAllience.Ally && h.charInside.SaveData.CharSide == owner.SaveData.CharSide) || (Allience == PowerAllience.Enemy && h.charInside.SaveData.CharSide != owner.SaveData.CharSide))
                            owner.ApplyOutOfOrderEffectsToChar(h.charInside, Effect);
                }
            }
        }
    }

    /// <summary>
    /// Replaces, rather than appends to, whatever the owner had queued for its next hit.
    /// </summary>
    public class AddEffectToNextHitAction : Action
    {
        public EffectBase[] Effect;

        public override void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data = null)
        {
            owner.EffectsToAddToNextHit = Effect;
        }
    }

    public class IgnoreCoolDown : Action
    {
        public override void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data = null)
        {
            owner.ResetLastCoolDown();
        }
    }

    public class NextAttackOnYouMisses:Action
    {
        public override void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data = null)
        {
            owner.SaveData.NextAttackOnThisMisses = true;
        }
    }


    /// <summary>
    /// Applies the power currently being used to the owner as well, so the holder also receives the
    /// effects of that power. It does nothing when no power is active.
    /// </summary>
    public class AddSelfToTargetList : Action
    {
        public override void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data = null)
        {
            if (owner != null && CharMainHandle.CurrentActivePower != null)
            {
                owner.ApplyOutOfOrderEffectsToChar(owner, CharMainHandle.CurrentActivePower.Effects);
            }
        }
    }

    /// <summary>
    /// Same as AddSelfToTargetList, but skipped when the event's target is the owner, so the owner
    /// never receives the power twice.
    /// </summary>
    public class ApplyLastPowerToSelf : Action
    {
        public override void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data = null)
        {
            if (target != owner)
            {
                owner.ApplyOutOfOrderEffectsToChar(owner, CharMainHandle.CurrentActivePower.Effects);
            }
        }
    }

    /// <summary>
    /// Skipped when the event target is the owner, which also covers targetless events, since those
    /// pass a null target here.
    /// </summary>
    public class ApplyDamageToTarget : Action
    {
        public int amonth;
        public override void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data = null )
        {
            if (target != owner)
            {
                target.TakeDamage(amonth, 1, false, ConditionType.Absorb);
            }
        }
    }

    /// <summary>
    /// Spreads the condition received as data to other characters within Range hexes of the owner,
    /// filtered by side relative to the owner. It only has data for the condition events
    /// (ApplyCondition, GetCondition and the casting triggers).
    /// </summary>
    public class ApplyConditionToGuysAround : Action
    {
        public PowerAllience Allience;
        [InspectorComment("Only use with ApplyCondition, GetCondition, FriendCastingCondition, EnemyCastingCondition")]
        public int Range = 3;

        public override void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data)
        {
            Condition conditionApplied = (Condition)data;
            if (conditionApplied == null) 
			{
				Debug.LogError ("ApplyConditionToGuysAround was called with null condition!");
				return;
			}
            var others = TurnManager.Instance.AllCharacters.AsEnumerable();
            if (Allience == PowerAllience.Ally)
            {
                others = others.Where(x => x.SaveData.CharSide == owner.SaveData.CharSide);
            }
            else if (Allience == PowerAllience.Enemy)
            {
                others = others.Where(x => x.SaveData.CharSide != owner.SaveData.CharSide);
            }
            HexCoord ownerHex = owner.CurrentHex.HexCoordInside;
            // The owner is always excluded. Distance is hex distance from the owner's tile, so
            // with Range 3 a character three tiles away is included and one four tiles away is
            // not.
            others = others.Where(x => x != owner && HexCoord.Distance(x.CurrentHex.HexCoordInside , ownerHex ) <= Range);
            foreach (var chr in others)
            {
                // Only the condition type is reapplied, with the owner as caster; the new
                // application does not copy the source's remaining duration.
                ConditionManager.ApplyCondition(chr, conditionApplied.Type, owner);
            }  
        }
    }

    /// <summary>
    /// Meant for GetCondition, where target is the caster: the first active condition on the owner
    /// with the same type is removed from the owner and handed to the caster. If the owner carries
    /// no such condition, nothing happens.
    /// </summary>
    public class ReflectConditionBack : Action
    {
        public override void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data)
        {
            if (target == owner) return;
            Condition conditionApplied = (Condition)data;
            if (conditionApplied == null) 
			{
				Debug.LogError ("ApplyConditionToGuysAround was called with on condition!");
				return;
			}
            ConditionCoolDownPair c = owner.ActiveConditons.FirstOrDefault(x => x.ConditionApplied.Type == conditionApplied.Type);
            if (c == null) return;
            c.Remove();
            target.ApplyCondition(c);
        }
    }

    /// <summary>
    /// Acts on the current player rather than on the owner or target: its last cooldown is reset
    /// and the turn manager is told not to skip the phase once.
    /// </summary>
    public class PlayLastPhaseAgain : Action
    {
        public override void DoActionOnTarget(CharMainHandle target, CharMainHandle owner, object data = null)
        {
            TurnManager.CurrentPlayer.ResetLastCoolDown();
            TurnManager.Instance.DontSkipPhaseOnce = true;
        }
    }
    #endregion

    #region Aura Effects
    /// <summary>
    /// Marker base for aura effects; it has no behaviour, and each static modifier method picks out
    /// the subclasses it understands from an aura's EffectList.
    /// </summary>
    public abstract class AuraActionBase
    {
        protected AuraActionBase() { }
    }

    /// <summary>
    /// Extra gate checked by GetEffectedAuras for each aura. It receives the aura holder as sender,
    /// the affected character as PowerTarget and the Aura itself as data. The default accepts.
    /// </summary>
    public abstract class AuroControlBase
    {
        protected AuroControlBase() { }
        public virtual bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            return true;
        }
    }

    /// <summary>
    /// Tests the aura holder's health, not the affected character's, with a strict below-threshold
    /// comparison.
    /// </summary>
    public class AuraHealthLowerThen : AuroControlBase
    {
        [InspectorRange(0, 100)]
        public int HealthPercentage;
        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            return (float)sender.CurrentHealth / (float)sender.MaxHealth < (float)HealthPercentage / 100f;
        }
    }

    /// <summary>
    /// Tests the aura holder's health with &gt;=, so exactly at the threshold passes.
    /// </summary>
    public class AuraHealthHigherThen : AuroControlBase
    {
        [InspectorRange(0, 100)]
        public int HealthPercentage;
        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            return (float)sender.CurrentHealth / (float)sender.MaxHealth >= (float)HealthPercentage / 100f;
        }
    }

    /// <summary>
    /// Counts distinct condition types on the holder: two stacks of poison and one of burning count
    /// as 2. A requirement of 0 always passes.
    /// </summary>
    public class AuraUniqueConditionCount : AuroControlBase
    {
        public int NumberOfUniqueConditions;

        public override bool CheckTrigger(CharMainHandle sender, CharMainHandle PowerTarget, object data)
        {
            return sender.ActiveConditons.GroupBy(x => x.ConditionApplied.Type).Count() >= NumberOfUniqueConditions;
        }
    }

    //Auras Effects.
    public class StatIncrease : AuraActionBase
    {
        public CharacterStats statType;
        public int amonth;
        public bool ForEachKill;
    }

    /// <summary>
    /// Read by ConditionProtectionCheck, which also plays the aura's effect and logs;
    /// IgnoreCondition below is checked the same way but silently.
    /// </summary>
    public class ConditionProtection : AuraActionBase
    {
        public ConditionType ConditionToIgnore;
    }

    public class IgnoreCondition : AuraActionBase
    {
        public ConditionType ConditionToIgnore;
    }

    /// <summary>
    /// Read by HealIncreaseModifier; multipliers from several auras multiply, so two auras of 1.5
    /// give 2.25.
    /// </summary>
    public class HealIncrease : AuraActionBase
    {
        public float Multiplier = 1.5f;
    }

    /// <summary>
    /// Read by SkillRangeIncreaseModifier; it only applies when the queried phase equals Phase, and
    /// several matching auras add up.
    /// </summary>
    public class SkillRangeIncrease : AuraActionBase
    {
        public TurnManager.TurnPhases Phase;
        public int RangeIncrease = 2;
    }


    /// <summary>
    /// Shared matching rules for the duration auras, the same as in ConditionTrigger.
    /// ConditionDurationOnCast is read from auras reaching the caster, ConditionDurationToTargeted
    /// from auras reaching the target.
    /// </summary>
    public abstract class ConditionDurationBase : AuraActionBase
    {
        public bool UseConditionGroup;
        [InspectorShowIf("UseSingle")]
        public ConditionType condition;
        [InspectorShowIf("UseConditionGroup")]
        public ConditionGroup ConditionGroupToUse;
        public int DurationIncrease = 2;

        bool UseSingle { get { return !UseConditionGroup; } }
    }

    public class ConditionDurationOnCast : ConditionDurationBase { }

    public class ConditionDurationToTargeted : ConditionDurationBase { }
    #endregion

    /// <summary>
    /// Caches StatModifier results per character and stat. The only place that clears it is
    /// ClearAuraCache, which HealthChanged calls, so other changes such as movement or kills are
    /// not reflected until then.
    /// </summary>
    private static Dictionary<Pair<CharMainHandle, CharacterStats>, int> StatCache = new Dictionary<Pair<CharMainHandle, CharacterStats>, int>();

    /// <summary>
    /// Sums extra condition duration from two sources: OnCast auras reaching the caster and
    /// ToTargeted auras reaching the target. A caster aura adding 2 to poison and a target aura
    /// adding 1 give 3. Each contributing effect also plays its upgrade's effect on that character.
    /// </summary>
    public static int GetCondDurationModifier(CharMainHandle caster, CharMainHandle target, ConditionType ConditionToIncrease)
    {
        int extraDuration = 0;
        //search on Caster.
        foreach (var u in GetEffectedAuras(caster))
        {
            foreach (var x in ((Aura)u.Trigger).EffectList)
            {
                if (x is ConditionDurationOnCast)
                {
                    int duration = CheckAndGetDuration(x as ConditionDurationBase, ConditionToIncrease);
                    // An effect whose DurationIncrease is 0 matches but adds nothing, and does not
                    // play an effect.
                    if (duration != 0)
                    {
                        PlayEffectOnChar(caster, u);
                        extraDuration += duration; 
                    }
                }
            }
        }

        //search on Target.
        foreach (var u in GetEffectedAuras(target))
        {
            foreach (var x in ((Aura)u.Trigger).EffectList)
            {
                if (x is ConditionDurationToTargeted)
                {
                    int duration = CheckAndGetDuration(x as ConditionDurationBase, ConditionToIncrease);
                    if (duration != 0)
                    {
                        PlayEffectOnChar(target, u);
                        extraDuration += duration; 
                    }
                }

            }
        }
        return extraDuration;
    }

    static int CheckAndGetDuration(ConditionDurationBase c, ConditionType ConditionToIncrease)
    {
        if (ConditionBaseIsMatched(c, ConditionToIncrease))
            return c.DurationIncrease;
        return 0;
    }

    /// <summary>
    /// Same grouping rules as ConditionTrigger, applied to the condition looked up from the
    /// requested type; an unhandled group value accepts.
    /// </summary>
    static bool ConditionBaseIsMatched(ConditionDurationBase c, ConditionType ConditionToIncrease)
    {
        Condition cond = ConditionManager.GetConditionByType(ConditionToIncrease);
        if (!c.UseConditionGroup)
        {
            return c.condition == cond.Type;
        }
        else
        {
            if (c.ConditionGroupToUse == ConditionGroup.All)
            {
                return true;
            }
            else if (c.ConditionGroupToUse == ConditionGroup.Buff)
            {
                return cond.IsBuff;
            }
            else if (c.ConditionGroupToUse == ConditionGroup.Debuff)
            {
                return !cond.IsBuff;
            }
            else if (c.ConditionGroupToUse == ConditionGroup.Dot)
            {
                if (cond.Type == ConditionType.Bleeding ||
                    cond.Type == ConditionType.Poison ||
                    cond.Type == ConditionType.Burning ||
                    cond.Type == ConditionType.Trauma ||
                    cond.Type == ConditionType.Agony)
                {
                    return true;
                }
                return false;
            }
            else if (c.ConditionGroupToUse == ConditionGroup.MovementImpairing)
            {
                if (cond.Type == ConditionType.Immobilized ||
                    cond.Type == ConditionType.Crippled)
                {
                    return true;
                }
                return false;
            }
        }
        return true;
    }

    public static void ClearAuraCache()
    {
        StatCache.Clear();
    }

    /// <summary>
    /// Sums every StatIncrease for the stat from all auras reaching the character, then stores the
    /// total in StatCache. Later calls return the stored value while the key is found, without
    /// re-running aura checks or kill counts.
    /// </summary>
    public static int StatModifier(CharMainHandle chr, CharacterStats stat)
    {
        Pair<CharMainHandle, CharacterStats> p = new Pair<CharMainHandle, CharacterStats>(chr, stat);
        if (StatCache.ContainsKey(p))
        {
            return StatCache[p];
        }
        int retVal = 0;
        foreach (var u in GetEffectedAuras(chr))
        {
            foreach (var x in ((Aura)u.Trigger).EffectList)
            {
                if (x is StatIncrease)
                {
                    StatIncrease stats = (StatIncrease)x;
                    if (stats.statType == stat)
                    {
                        if (stats.ForEachKill)
                            retVal += stats.amonth * AchievementManager.GetKillCount(chr);
                        else
                            retVal += stats.amonth;
                    }
                }
            }
        }
        StatCache.Add(p, retVal);
        return retVal;
    }

    /// <summary>
    /// Starts at 1 and multiplies by every HealIncrease reaching the character, so with no auras
    /// the heal is unchanged. Each applied multiplier logs and plays its effect, so calling this
    /// only to preview a heal also shows the effects.
    /// </summary>
    public static float HealIncreaseModifier(CharMainHandle chr)
    {
        float retVal = 1;
        foreach (var u in GetEffectedAuras(chr))
        {
            foreach (var x in ((Aura)u.Trigger).EffectList)
            {
                if (x is HealIncrease)
                {
                    HealIncrease h = (HealIncrease)x;
                    retVal *= h.Multiplier;
                    print("Aura: HealIncrease - " + h.Multiplier + " : " + chr.name);
                    PlayEffectOnChar(chr, u);
                }
            }
        }
        return retVal;
    }

    /// <summary>
    /// Adds every SkillRangeIncrease for the given phase; with no matching aura the result is 0.
    /// </summary>
    public static int SkillRangeIncreaseModifier(CharMainHandle chr, TurnManager.TurnPhases phase)
    {
        int retVal = 0;
        foreach (var u in GetEffectedAuras(chr))
        {
            foreach (var x in ((Aura)u.Trigger).EffectList)
            {
                if (x is SkillRangeIncrease)
                {
                    SkillRangeIncrease s = (SkillRangeIncrease)x;
                    if (s.Phase == phase)
                        retVal += s.RangeIncrease;
                }
            }
        }
        return retVal;
    }
    /// <summary>
    /// Returns on the first aura protecting against this exact condition type, playing that aura's
    /// effect once; no group matching is done here.
    /// </summary>
    public static bool ConditionProtectionCheck(CharMainHandle chr, ConditionType ConditionToIgnore)
    {
        foreach (var u in GetEffectedAuras(chr))
        {
            foreach (var x in ((Aura)u.Trigger).EffectList)
            {
                if (x is ConditionProtection)
                {
                    if (((ConditionProtection)x).ConditionToIgnore == ConditionToIgnore)
                    {
                        print("Aura: ConditionProtection - " + (ConditionToIgnore) + " : " + chr.name);
                        PlayEffectOnChar(chr, u);
                        return true;
                    }
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Same lookup as ConditionProtectionCheck for IgnoreCondition entries, but without logging or
    /// effects.
    /// </summary>
    public static bool IgnoreConditionCheck(CharMainHandle chr, ConditionType ConditionToIgnore)
    {
        foreach (var u in GetEffectedAuras(chr))
        {
            foreach (var x in ((Aura)u.Trigger).EffectList)
            {
                if (x is IgnoreCondition)
                {
                    if (((IgnoreCondition)x).ConditionToIgnore == ConditionToIgnore)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }
    #region PlayEffect    

    /// <summary>
    /// Lazy iterator, re-evaluated on every enumeration. For each character, including chr itself,
    /// and each of its upgrades, it yields upgrades whose trigger is exactly an Aura that reaches
    /// chr. The aura must not skip heroes when chr is a hero, chr must be on the aura's side
    /// relative to the holder, within Range hexes, and every control must pass.
    /// </summary>
    static IEnumerable<Upgrade> GetEffectedAuras(CharMainHandle chr)
    {
        foreach (CharMainHandle c in TurnManager.Instance.AllCharacters)
        {
            foreach (var u in c.CharacterUpgrades)
            {
                if (u.Trigger == null) continue;
                if (u.Trigger.GetType() != typeof(Aura)) continue;
                var aura = ((Aura)u.Trigger);
                if (aura.IgnoreHeroes && PartyManager.IsItHero(chr)) continue;
                // Alliance is judged from the holder's point of view; with Ally, the holder's own
                // aura reaches the holder, since a character is on its own side.
                if (!CheckAllientie(c, chr, aura.Allience)) continue;

                // Distance is inclusive: an aura with Range 2 reaches a character exactly two
                // hexes away, and Range 0 reaches only characters on the holder's own hex.
                if (Zalrinix.Hexagons.HexCoord.Distance(c.CurrentHex.HexCoordInside, chr.CurrentHex.HexCoordInside) > aura.Range) continue;
                bool controlFailed = false;
                foreach (var cont in aura.ControlList)
                {
                    if (!cont.CheckTrigger(c, chr, aura))
                    {
                        controlFailed = true;
                        break;
                    }
                }
                if (controlFailed) continue;

                yield return u;
            }
        }
    }

    /// <summary>
    /// Both accepts anyone, Ally accepts the same side (including the caster itself), and any other
    /// value is treated as enemy-only.
    /// </summary>
    static bool CheckAllientie(CharMainHandle caster, CharMainHandle p, PowerAllience allience)
    {
        if (allience == PowerAllience.Both) 
            return true;
        if (allience == PowerAllience.Ally)
            return caster.SaveData.CharSide == p.SaveData.CharSide;
        return caster.SaveData.CharSide != p.SaveData.CharSide;
    }

    /// <summary>
    /// Skips characters whose health is exactly 0, then runs the display as a coroutine on the
    /// singleton so the static callers can schedule it.
    /// </summary>
    static void PlayEffectOnChar(CharMainHandle chr, Upgrade upg)
    {
        if (chr.CurrentHealth == 0) return;
        Instance.StartCoroutine(Instance.PlayEffectOnCharHelper(chr, upg));
    }

    /// <summary>
    /// Earliest time at which the next queued trait effect may start; shared by all characters so
    /// their effects play one after another.
    /// </summary>
    public static float NextFxTime = 0;
    private static float TimeBetweenFX = 1;

    /// <summary>
    /// The one-frame wait comes before the character check and the queue time are read, so several
    /// effects started in the same frame are spaced out in the order their coroutines resume.
    /// </summary>
    IEnumerator PlayEffectOnCharHelper(CharMainHandle chr, Upgrade upg)
    {
        yield return null;

        // Stops if the character or its transform is already gone before a slot in the queue has
        // been reserved.
        if (chr == null || chr.transform == null)
            yield break;

        // Effects are spaced by TimeBetweenFX. At time 10 with an expired NextFxTime, the first
        // effect plays at once and sets NextFxTime to 11; a second started then waits until 11 and
        // sets it to 12, a third waits until 12.
        float delay = NextFxTime - Time.time;
        NextFxTime = Mathf.Max(NextFxTime, Time.time) + TimeBetweenFX;

        yield return new WaitForSeconds(delay);

        // Checked again after the wait, because the character may have been removed while this
        // effect waited for its slot.
        if (chr == null || chr.transform == null)
            yield break;

        var effect = upg.FxPref;
        PowerFXHandle ins;
        // Without a dedicated prefab the generic TempTraitFX is used, showing the upgrade's Icon
        // when it has one, so every trait still shows a visible effect.
        if (effect == null)
        {
            ins = TempTraitFX.Spawn();
            if (upg.Icon != null)
                ins.GetComponentInChildren<SpriteRenderer>().sprite = upg.Icon;
        }
        else
        {
            ins = effect.Spawn();
        }

        // Shows the upgrade's name as floating text above the character, offset upward by
        // TraitTextUp, then plays the spawned effect on the character's transform.
        BattleUIManager.Instance.ShowCustomDamageText(
            chr.transform.position + new Vector3(0, TraitTextUp), upg.Name);
        ins.ExecuteOnTargetThenDestoy(chr.transform);
    }
    #endregion
}
