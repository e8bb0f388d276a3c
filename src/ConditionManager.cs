/*
 * Holds the configured condition definitions, attaches and removes condition instances on
 * characters, runs their per-turn effects, and turns active conditions into stat, damage and
 * healing figures. Start marks buffs and combos, merges Buffs, Debuffs and Combos into Conditions,
 * and builds the type lookup that GetConditionByType reads. Every static helper that resolves a
 * definition through that lookup therefore needs Start to have run first. ApplyCondition runs
 * immunity checks, removes opposed conditions, handles stacking and condition-changer combos, and
 * then records a ConditionCoolDownPair on both the target and the caster.
 * ActivateConditionsByExecutionTime runs effects as a coroutine on the singleton, and
 * ReduceConditionDurations counts down the remaining reduce moments.
 */
using FullInspector;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System;
using System.Linq;
using btm2d;
[Serializable]
public class ConditionManager : Singleton<ConditionManager>
{
    /// <summary>
    /// Buff definitions. Start sets IsBuff on each entry and places them first in Conditions.
    /// </summary>
    public Condition[] Buffs;
    /// <summary>
    /// Debuff definitions, placed after the buffs in Conditions.
    /// </summary>
    public Condition[] Debuffs;

    /// <summary>
    /// Filled by Start as buffs, then debuffs, then combos.
    /// </summary>
    [HideInInspector]
    public Condition[] Conditions;

    /// <summary>
    /// Keyed by Condition.Type. ToDictionary throws if two entries across Buffs, Debuffs and Combos
    /// share a Type, and later lookups throw for any type found in none of them.
    /// </summary>
    private Dictionary<ConditionType, Condition> condDict;
    /// <summary>
    /// Scanned in array order by CalculateConditionChanger, and the first changer whose inputs are
    /// all present is the one used.
    /// </summary>
    public ConditionChanger[] ConditionChangers;

    public Sprite ConditionDefaultIcon;

    public Condition[] Combos;
    /// <summary>
    /// Pause in seconds after each condition that ActivateHelper processes.
    /// </summary>
    float ExacutionTime = .3f;


    public Transform RewindPullPref;
    public Transform RewindDustPref;
    public PowerFXHandle RewindBlastPref;
    public Transform CharmerFXPref;



	// Use this for initialization
	void Start () {
	    for (var i = 0; i < Buffs.Length; i++)
	    {
	        Buffs[i].IsBuff = true;
	    }

	    foreach (var com in Combos)
	    {
	        com.IsCombo = true;
	    }
	    // Combos are concatenated last, so a combo definition is included in condDict just like a
	    // buff or debuff.
	    Conditions = Buffs.Concat(Debuffs).Concat(Combos).ToArray();
	    condDict = Conditions.ToDictionary(x => x.Type);

	}
    /// <summary>
    /// Editor button that reorders Buffs by the name of each type, not its numeric value.
    /// Conditions and condDict are not rebuilt here.
    /// </summary>
    [InspectorButton,InspectorOrder(0)]
	private void SortBuffs()
	{
	    Buffs = Buffs.OrderBy(x => x.Type.ToString()).ToArray();
	}
    /// <summary>
    /// Same as SortBuffs, for Debuffs.
    /// </summary>
    [InspectorOrder(1)]
    [InspectorButton]
    private void SortDebuffs()
    {
        Debuffs = Debuffs.OrderBy(x => x.Type.ToString()).ToArray();
    }



    #region Execute Conditions
    /// <summary>
    /// Returns at once, because the work runs as a coroutine on the singleton instance. Callers
    /// that need the outcome pass a callback, which gets true if any processed condition skips the
    /// turn.
    /// </summary>
    public static void ActivateConditionsByExecutionTime(CharMainHandle chr, ConditionExecuteMoment moment, Action<bool> callback = null)
    {
       
        Instance.StartCoroutine(Instance.ActivateHelper(chr, moment, callback));
    }

    /// <summary>
    /// Walks chr's conditions for this moment one at a time, applying each effect, waiting where an
    /// effect animates, and counting down those whose ReduceMoment is Execute.
    /// </summary>
    private IEnumerator ActivateHelper(CharMainHandle chr, ConditionExecuteMoment moment, Action<bool> callback)
    {
        var TurnSkiped = false;
        // FindAll makes a separate list, so removals during the loop do not shift the iteration,
        // and conditions added meanwhile are not processed in this pass.
        var list = chr.ActiveConditons.FindAll(x => x.ConditionApplied.ExecutionMoment == moment);
        for (var i = 0; i < list.Count; i++)
        {
            var cond = list[i];

            // Entries without a target are skipped without countdown or pause.
            if (cond == null || cond.Target == null)
            {
                continue;
            }

            var type = cond.ConditionApplied.Type;
            // Only conditions that count down on Execute write a combat log line here.
            switch(cond.ConditionApplied.ReduceMoment)
            {
                case ConditionReduceTime.Execute:
                Singleton<HistoryHandle>.Instance.AddCombatLog("[2EE615]" + type + " executing on " + cond.Target.name + "[-]", true);
                break;
            }



            if (type == ConditionType.Regeneration)
            {
                // When GetDifficulty returns 0 and the target is on the player side, healing is
                // one above Amonth, e.g. Amonth 3 heals 4.
                if (SaveGameManager.GetDifficulty() == 0 && cond.Target.SaveData.CharSide == CharacterSide.Player)
                {
                    cond.Target.HealDamage(cond.ConditionApplied.Amonth + 1);
                }
                else
                {
                    cond.Target.HealDamage(cond.ConditionApplied.Amonth);
                }
            }
            else if (IsDotCondition(type))
            {
                // If the target drops to zero health, the loop stops: this condition is not
                // counted down, later conditions are not processed, and the callback still runs.
                cond.Target.TakeDamage(cond.ConditionApplied.Amonth, 1, false, type);
                if (cond.Target.CurrentHealth <= 0)
                {
                    break;
                }
            }
            else if (type == ConditionType.Confusion || type == ConditionType.Immobilized || type == ConditionType.Disarm)
            {
                // These three types only set the flag. What a skipped turn means is left to the
                // callback.
                TurnSkiped = true;
            }
            else if (type == ConditionType.Fear)
            {

                // Waits for the whole fear move to finish, then half a second more.
                yield return StartCoroutine(DoFearRun(chr, cond));
                yield return new WaitForSeconds(.5f);
            }

            else if (type == ConditionType.Rewind)
            {
                // EndRewindFX is given a callback that sends chr back to the hex where its turn
                // started. If someone else stands there, the first empty neighbour is used, and if
                // there is none, chr stays where it is. The loop below waits a fixed second and
                // does not wait for the callback.
                chr.EndRewindFX(() =>
                {
                    if (chr != null && chr.StartingHexForTurn != null)
                    {
                        var targetHex = chr.StartingHexForTurn;
                    if (targetHex.charInside != null && targetHex.charInside != chr)
                        {
                            targetHex = targetHex.Neighbours.FirstOrDefault(x => x != null && x.charInside == null);
                        }
                    if (targetHex != null)
                        {
                            chr.TeleportToHex(targetHex);
                        }
                        
                    }

                });
                yield return new WaitForSeconds(1f);
            }
            // Only Execute conditions count down here. Other reduce moments are handled
            // by ReduceConditionDurations.
            if (cond.ConditionApplied.ReduceMoment == ConditionReduceTime.Execute)
            {
                // Example: 1 round left drops to 0 and the condition is removed, while 3 drops to
                // 2 and the displayed times are recalculated.
                cond.RoundsRemaining--;

                if (cond.RoundsRemaining <= 0)
                {
                    cond.Remove();
                }
                else
                {
                    chr.RecalculateConditionTimes();
                }
            }
            // Runs after every processed condition, including those with no effect branch.
            yield return new WaitForSeconds(ExacutionTime);
        }

        // The callback is optional, and with none the skip result is discarded.
        if (callback != null)
        {
            callback(TurnSkiped);
        }

    }

    /// <summary>
    /// Among the hexes reachable within Amonth movement, picks the one farthest from the caster's
    /// hex and walks chr there. Ties keep the first hex found, and if nothing is reachable the
    /// coroutine ends at once.
    /// </summary>
    IEnumerator DoFearRun(CharMainHandle chr, ConditionCoolDownPair fear)
    {
        var pathList = chr.CurrentHex.GetMovementInHexPathNode(fear.ConditionApplied.Amonth);
        var origin = fear.Caster.CurrentHex.HexCoordInside;
        // Starting at float.MinValue lets any hex in pathList, even one at distance zero, become
        // the target.
        float dist = float.MinValue;
        Zalrinix.Hexagons.HexPathNode movementTarget = null;
        foreach (var hex in pathList)
        {
            var mag = Zalrinix.Hexagons.HexCoord.Distance(hex.Location, origin);
            if (mag > dist)
            {
                movementTarget = hex;
                dist = mag;
            }
        }

        if (movementTarget == null)
        {
            yield break;
        }

        var WalkDone = false;
        // MoveToHex signals completion only through this callback. The loop checks every 0.2
        // seconds and keeps the coroutine waiting until it has fired.
        chr.MoveToHex(HexTileHandler.HexDictionary[movementTarget.Location],()=> {
            WalkDone = true;
        });
        while (!WalkDone)
        {
            yield return new WaitForSeconds(.2f);
        }
    }

    /// <summary>
    /// Counts down conditions whose ReduceMoment equals time. For ApplierTurnStart it walks chr's
    /// CastedConditions, the ones chr applied, instead of ActiveConditons, so those durations
    /// follow the caster's turns rather than the holder's.
    /// </summary>
    public static void ReduceConditionDurations(CharMainHandle chr, ConditionReduceTime time)
    {
        var conditions = chr.ActiveConditons;
        if (time == ConditionReduceTime.ApplierTurnStart)
        {
            conditions = chr.CastedConditions;
        }
        
        // Going backwards keeps the remaining indices valid if an entry leaves this list during
        // the loop.
        for (var i = conditions.Count - 1; i >= 0; i--)
        {
            var cond = conditions[i];
            if (cond.ConditionApplied.ReduceMoment == time)
            {
                cond.RoundsRemaining--;
                if (cond.RoundsRemaining <= 0)
                {
                    cond.Remove();
                }
            }
        }

        // Runs on every call, even when nothing matched.
        chr.RecalculateConditionTimes();
    }
    #endregion
    #region Condition Calcs

    /// <summary>
    /// Indexes condDict directly, so a type without a definition throws KeyNotFoundException
    /// instead of returning null.
    /// </summary>
    public static Condition GetConditionByType(ConditionType type)
    {
        return Instance.condDict[type];
    }

    /// <summary>
    /// The damage-over-time group: ActivateHelper deals Amonth damage for these, and Vigor blocks
    /// and clears them.
    /// </summary>
    public static bool IsDotCondition(ConditionType type)
    {
        return type == ConditionType.Bleeding || type == ConditionType.Trauma || type == ConditionType.Poison || type == ConditionType.Burning || type == ConditionType.Agony;
    }

    /// <summary>
    /// Returns true when a condition already on target blocks the incoming type. Vigor, Stability
    /// and Defiance blocks are lifted when TraitManager.IgnoreConditionCheck holds for the current
    /// player, while the Enrage and MeleeCharge blocks always apply. These groups match the
    /// removals ApplyCondition performs when the protective condition itself is applied.
    /// </summary>
    public static bool ConditionCannotBeApplied(CharMainHandle target, ConditionType type)
    {

        if (target.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Vigor) && !TraitManager.IgnoreConditionCheck(TurnManager.CurrentPlayer,ConditionType.Vigor))
        {
            if (IsDotCondition(type) || type == ConditionType.Tormented || type == ConditionType.BonePore)
            {
                return true;
            }
        }

        // An active MeleeCharge blocks Immobilized and Crippled.
        if (type == ConditionType.Immobilized || type == ConditionType.Crippled)
        {
            if (target.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.MeleeCharge))
            {
                return true;
            }
        }

        // Stability, unless ignored by trait, and Enrage, always, block the same group of control
        // debuffs.
        if ((target.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Stability) && !TraitManager.IgnoreConditionCheck(TurnManager.CurrentPlayer, ConditionType.Stability)) ||
            target.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Enrage))
        {
            if (type == ConditionType.Crippled || type == ConditionType.Confusion || type == ConditionType.Fear || type == ConditionType.Immobilized || type == ConditionType.Disarm || type == ConditionType.Charm || type == ConditionType.Blind)
            {
                return true;
            }
        }


        // Defiance blocks the stat-reducing debuffs listed here, unless ignored by trait.
        if (target.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Defiance) && !TraitManager.IgnoreConditionCheck(TurnManager.CurrentPlayer,ConditionType.Defiance))
        {

            if (type == ConditionType.Vulnerable || type == ConditionType.Dazed ||
                type == ConditionType.Chilled || type == ConditionType.MortalWounds || type == ConditionType.Weakness)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The gates run in order: dead target, trait protection, condition immunity. After them come
    /// opposed-condition removal, stacking on an existing instance, condition changers, and finally
    /// a new instance. Each early exit leaves the target unchanged.
    /// </summary>
    public static void ApplyCondition(CharMainHandle target, ConditionType type, CharMainHandle owner = null)
    {
        if (target.CurrentHealth <= 0)
        {
            return;
        }
        if (TraitManager.ConditionProtectionCheck(target, type))
        {
            return;
        }

        if (ConditionCannotBeApplied(target, type))
        {
            return;
        }

        // The owner receives the CastedConditions entry, so this default makes the current player
        // the caster whose ApplierTurnStart countdown applies.
        if (owner == null)
        {
            owner = TurnManager.CurrentPlayer;
        }


        // Runs before the stacking step, so applying a protective condition removes every instance
        // of the opposed types already present.
        switch (type)
        {
            case ConditionType.Vigor:
                RemoveCondition(target, ConditionType.Bleeding);
                RemoveCondition(target, ConditionType.Trauma);
                RemoveCondition(target, ConditionType.Poison);
                RemoveCondition(target, ConditionType.Burning);
                RemoveCondition(target, ConditionType.Agony);
                RemoveCondition(target, ConditionType.Tormented);
                RemoveCondition(target, ConditionType.BonePore);

                break;
            case ConditionType.Stability:
            case ConditionType.Enrage:
                RemoveCondition(target, ConditionType.Crippled);
                RemoveCondition(target, ConditionType.Confusion);
                RemoveCondition(target, ConditionType.Fear);
                RemoveCondition(target, ConditionType.Immobilized);
                RemoveCondition(target, ConditionType.Disarm);
                RemoveCondition(target, ConditionType.Charm);
                RemoveCondition(target, ConditionType.Blind);
                break;
            case ConditionType.Defiance:
                RemoveCondition(target, ConditionType.Vulnerable);
                RemoveCondition(target, ConditionType.Dazed);
                RemoveCondition(target, ConditionType.Chilled);
                RemoveCondition(target, ConditionType.MortalWounds);
                RemoveCondition(target, ConditionType.Weakness);
                break;
        }

        var condition = GetConditionByType(type);
        // Reached on every path that gets past the gates, including the stacking and changer paths
        // that return before a new instance is made.
        AchievementManager.Instance.CastCondition(condition,target);

        // Only the first matching instance is considered for stacking.
        var presentCondition = target.ActiveConditons.Find(x => x.ConditionApplied.Type == type);
        if (presentCondition != null)
        {
            // Turn stacking adds the full duration to the rounds left, while None (no stacking)
            // resets them. Both move ownership to the new caster's CastedConditions so the
            // applier-side countdown follows the latest caster. Other stack types, such as
            // Intensity, fall through and add a separate instance.
            if (condition.StackType == ConditionStackType.Turn)
            {
                // Example: 2 rounds left, Duration 3 and a trait modifier of 1 give 6.
                presentCondition.RoundsRemaining += condition.Duration + TraitManager.GetCondDurationModifier(owner, target, type);
                presentCondition.Caster.CastedConditions.Remove(presentCondition);
                presentCondition.Caster = owner;
                owner.CastedConditions.Add(presentCondition);
                Singleton<HistoryHandle>.Instance.AddCombatLog("-[2EE615]Applying " + condition.Type + " to " + target.name + "[-]", true);
                target.RecalculateConditionTimes();
                return;

            }
            if (condition.StackType == ConditionStackType.None)
            {
                // Example: with the same numbers this gives 4, whatever was left before.
                presentCondition.RoundsRemaining = condition.Duration + TraitManager.GetCondDurationModifier(owner, target, type);
                presentCondition.Caster.CastedConditions.Remove(presentCondition);
                presentCondition.Caster = owner;
                owner.CastedConditions.Add(presentCondition);
                Singleton<HistoryHandle>.Instance.AddCombatLog("-[2EE615]Applying " + condition.Type + " to " + target.name + "[-]", true);
                target.RecalculateConditionTimes();
                return;
            }
        }
        else
        {
            // Changers are tried only when no instance of the type is present. A true result means
            // a combo took its place, so no new instance is added.
            if (CalculateConditionChanger(target, type))
            {
                return;
            }
        }




        // The starting rounds come from the ConditionCoolDownPair constructor, and the trait
        // duration modifier is added on top.
        ConditionCoolDownPair Casted = new ConditionCoolDownPair(condition, target);
        Casted.RoundsRemaining += TraitManager.GetCondDurationModifier(owner, target, type);
        // A condition that counts down at MobilityPhaseEnd gets one extra round when applied
        // during the Movement phase.
        if (condition.ReduceMoment == ConditionReduceTime.MobilityPhaseEnd && TurnManager.CurrentPhase == TurnManager.TurnPhases.Movement)
        {
            Casted.RoundsRemaining++; 
        }
        target.ApplyCondition(Casted);
        owner.CastedConditions.Add(Casted);
        // The rewind visuals start only when the target is the character whose turn it is.
        if (TurnManager.CurrentPlayer != null && TurnManager.CurrentPlayer == target && type == ConditionType.Rewind)
        {
            target.StartRewindFX();
        }
        Singleton<HistoryHandle>.Instance.AddCombatLog("-[2EE615]Applying " + condition.Type + " to " + target.name + "[-]", true);
        // Only a new instance reaches this cache clear, because the stacking paths return earlier.
        TraitManager.ClearAuraCache();
    }

    /// <summary>
    /// Removes every instance of the type, working from a FindAll copy so that changes to
    /// ActiveConditons do not disturb the loop.
    /// </summary>
    public static void RemoveCondition(CharMainHandle chr, ConditionType type)
    {
        var RemoveList = chr.ActiveConditons.FindAll(x => x.ConditionApplied.Type == type);
        foreach (var cond in RemoveList)
        {
            cond.Remove();

        }
    }

    /// <summary>
    /// Looks for the first changer that lists NewCondition among its inputs and whose other inputs
    /// are all active on chr. On a match, it adds the output condition, removes one instance of
    /// each other input, and returns true. NewCondition itself is never added.
    /// </summary>
    private static bool CalculateConditionChanger(CharMainHandle chr, ConditionType NewCondition)
    {
        foreach (var changer in Instance.ConditionChangers)
        {
            if (changer.InputConditions.Contains(NewCondition))
            {
                bool ChangeOkay = true;
                // Gathers the matching instances first, so nothing is removed unless every input
                // is present.
                List<ConditionCoolDownPair> removeList = new List<ConditionCoolDownPair>(changer.InputConditions.Length);
                foreach (var con in changer.InputConditions)
                {
                    if (con != NewCondition)
                    {
                        var presentCond = chr.ActiveConditons.Find(x => x.ConditionApplied.Type == con);
                        if (presentCond == null)
                        {
                            ChangeOkay = false;
                            break;
                        }
                        removeList.Add(presentCond);
                    }
                }

                if (ChangeOkay)
                {

                    // OutputCondition must have a definition in condDict, or this throws.
                    var newCondition = GetConditionByType(changer.OutputCondition);
                    // The output is given to the character directly, not through ConditionManager.ApplyCondition, so
                    // the immunity checks, trait checks and CastedConditions registration do not run
                    // for it.
                    chr.ApplyCondition(new ConditionCoolDownPair(newCondition, chr));
                    // Inputs are removed after the output is applied, and the output is never in
                    // removeList.
                    foreach (var item in removeList)
                    {
                        item.Remove();
                    }
                    return true;
                }
            }





        }
        return false;
    }












    /// <summary>
    /// Base Defense is raised by a quarter, using integer division, for enemies when GetDifficulty
    /// returns 2, e.g. 10 becomes 12. Upgrades, the Aegis modifier and the trait stat modifier are
    /// then added as flat amounts.
    /// </summary>
    public static int GetDefence(CharMainHandle chr)
    {
        var defence = chr.Stats.Defense;
        if (chr.SaveData.CharSide == CharacterSide.Enemy && SaveGameManager.GetDifficulty() == 2)
        {
            defence = defence + (defence / 4);
        }

        foreach (var def in chr.GetActiveUpgrade<IncreaseDefence>())
        { 
            defence += def.IncreaseBy;
        }

        var Mod = 0;
        Mod += GetTotalModifier(chr, ConditionType.Aegis);
        Mod += TraitManager.StatModifier(chr, CharacterStats.Defense);
        return defence + Mod;
    }

    /// <summary>
    /// Built the same way as GetDefence, except Blind lowers and Precision raises the total as flat
    /// amounts.
    /// </summary>
    public static int GetAttack(CharMainHandle chr)
    {
        var attack = chr.Stats.Attack;
        if (chr.SaveData.CharSide == CharacterSide.Enemy && SaveGameManager.GetDifficulty() == 2)
        {
            attack = attack + (attack / 4);
        }

        foreach (var def in chr.GetActiveUpgrade<IncreaseAttack>())
        {
            attack += def.IncreaseBy;
        }

        var Mod = 0;
        Mod -= GetTotalModifier(chr, ConditionType.Blind);
        Mod += GetTotalModifier(chr, ConditionType.Precision);
        Mod += TraitManager.StatModifier(chr, CharacterStats.Attack);
        return attack + Mod;
    }

    /// <summary>
    /// Order: Invulnerability, Protection as a percentage, Vulnerable as a flat bonus, Reduction as
    /// a flat cut, a clamp at zero, Absorb, then Enrage. Example: 20 damage with Protection 25
    /// gives 20*75/100 = 15, plus Vulnerable 2 gives 17, minus Reduction 5 gives 12. Armor piercing
    /// skips Protection, Reduction and Absorb but not Vulnerable or Enrage. conditiontext keeps the
    /// label of the last step that applied.
    /// </summary>
    public static int GetDamageTaken(CharMainHandle chr, int damageTaken, out string conditiontext, bool armorPiercing = false)
    {
        conditiontext = string.Empty;
        // Any nonzero Invulnerability modifier returns 0 before any other step runs.
        if (GetTotalModifier(chr,ConditionType.Invulnerability) != 0)
        {
            conditiontext = "无敌";
            return 0;
        }

        int r = 0;
        if (!armorPiercing && !TraitManager.IgnoreConditionCheck(TurnManager.CurrentPlayer, ConditionType.Protection) && GetTotalModifier(chr, ConditionType.Protection) != 0)
        {
            r -= GetTotalModifier(chr, ConditionType.Protection);
            conditiontext = "防护";
        }
        // Integer division truncates, e.g. 7 damage with Protection 25 gives 525/100 = 5.
        damageTaken = damageTaken * (100 + r) / 100;
        damageTaken += GetTotalModifier(chr, ConditionType.Vulnerable);
        if (!armorPiercing && !TraitManager.IgnoreConditionCheck(TurnManager.CurrentPlayer, ConditionType.Reduction) && GetTotalModifier(chr, ConditionType.Reduction) != 0)
        {
            damageTaken -= GetTotalModifier(chr, ConditionType.Reduction);
            conditiontext = "伤害减免";
        }

        // Clamped before Absorb, so a negative value never lowers an absorb counter.
        if (damageTaken < 0)
        {
            damageTaken = 0;
        }
        // Each Absorb instance adds damage to its OtherCounter until the counter reaches Amonth.
        // Example: Amonth 10, counter 6 and 7 incoming give a counter of 13, so 3 passes through
        // and that instance is removed, and the next instance then sees 3. Once a counter stays
        // below Amonth, all remaining damage is absorbed and the loop stops.
        if (!armorPiercing && !TraitManager.IgnoreConditionCheck(TurnManager.CurrentPlayer, ConditionType.Absorb))
        {
            var absorbs = chr.ActiveConditons.FindAll(x => x.ConditionApplied.Type == ConditionType.Absorb);

            if (absorbs.Count > 0)
            {
                var absorb = GetConditionByType(ConditionType.Absorb);
                foreach (var Activeabsorb in absorbs)
                {
                    Activeabsorb.OtherCounter += damageTaken;



                    if (Activeabsorb.OtherCounter >= absorb.Amonth)
                    {
                        damageTaken = Activeabsorb.OtherCounter - absorb.Amonth;
                        Activeabsorb.Remove();


                    }
                    else
                    {
                        damageTaken = 0;

                        break;
                    }

                }
                // Set whenever any Absorb instance exists, even if it absorbed nothing.
                conditiontext =  "伤害吸收";
            }
        }

        // Applied after Absorb and truncated, e.g. 5 becomes 7.
        if (GetTotalModifier(chr, ConditionType.Enrage) != 0)
        {
            damageTaken = (int)(damageTaken * 1.5f);
        }

        return damageTaken;
    }

    /// <summary>
    /// Weakness lowers and Might and Hidden raise the damage by percentage points. Example: 10
    /// damage with Might 20 and Weakness 30 gives t = -10 and 9 damage. The result is at least 1,
    /// even for zero input.
    /// </summary>
    public static int GetDamageDealth(CharMainHandle chr, int damageDone)
    {
        int t = 0;
        t -= GetTotalModifier(chr, ConditionType.Weakness);
        t += GetTotalModifier(chr, ConditionType.Might);
        t += GetTotalModifier(chr, ConditionType.Hidden);

        return Mathf.Max(1,damageDone * (100 + t)/100);
    }

    /// <summary>
    /// Order matters: flat upgrades and MeleeCharge minus Crippled first, then Haste as a
    /// percentage of that total, then traits, then Enrage doubling. Example: Speed 4, MeleeCharge 2
    /// and Crippled 1 give 5; Haste 50 adds 250/100 = 2, making 7; Enrage then makes 14.
    /// </summary>
    public static int GetSpeed(CharMainHandle chr, bool ingoreAura = false)
    {
        int t = chr.Stats.Speed;
        foreach (var incSpeed in chr.GetActiveUpgrade<IncreaseSpeed>())
        {
            t += incSpeed.IncreaseBy;
        }
        t += GetTotalModifier(chr, ConditionType.MeleeCharge);
        t -= GetTotalModifier(chr, ConditionType.Crippled);
        // Haste scales only the total built so far, so trait modifiers added later are not scaled.
        t += (t * GetTotalModifier(chr, ConditionType.Haste)) / 100;
        if (!ingoreAura)
        {
            t += TraitManager.StatModifier(chr, CharacterStats.Speed);
        }
        if (GetTotalModifier(chr, ConditionType.Enrage) != 0)
        {
            t *= 2;
        }
        return t;
    }
    /// <summary>
    /// Rates of 100 or more are returned unchanged. Below that, Dazed and Concentration shift the
    /// rate by percentage points, e.g. 40 with Dazed 25 gives 30.
    /// </summary>
    public static int GetProcRate(CharMainHandle chr,int currentProc)
    {
        if (currentProc >= 100)
        {
            return currentProc;
        }
        
        int Mod = 0;
        Mod -= GetTotalModifier(chr, ConditionType.Dazed);
        Mod += GetTotalModifier(chr, ConditionType.Concentration);
        return currentProc * (100 + Mod) / 100;
    }
    /// <summary>
    /// Unlike GetDefence, the trait modifier is added before the percentage scaling. Example: base
    /// 20 plus trait 4 gives 24, and Chilled 25 then gives 24*75/100 = 18.
    /// </summary>
    public static int GetCritRate(CharMainHandle chr)
    {
        int t = chr.Stats.CritChance;
        if (chr.SaveData.CharSide == CharacterSide.Enemy && SaveGameManager.GetDifficulty() == 2)
        {
            t = t + (t / 4);
        }

        foreach (var incCrit in chr.GetActiveUpgrade<IncreaseCritChance>())
        {
            t += incCrit.IncreaseBy;
        }

        var Mod = 0;
        Mod -= GetTotalModifier(chr, ConditionType.Chilled);
        Mod += GetTotalModifier(chr, ConditionType.Fury);

        t += TraitManager.StatModifier(chr, CharacterStats.CritChance);
        return t * (100 + Mod) / 100;

    }
    /// <summary>
    /// Float division keeps fractions, e.g. 15 healing with MortalWounds 30 gives 1050/100f = 10.5.
    /// </summary>
    public static float GetHealing(CharMainHandle chr, int healing)
    {
        var hmod = 0;
        hmod -= GetTotalModifier(chr, ConditionType.MortalWounds);
        hmod += GetTotalModifier(chr, ConditionType.Desperation);
        return healing * (hmod + 100) / 100f;

    }

    /// <summary>
    /// LifeSteal is a percentage of Damage, truncated, e.g. 25 damage at 30 gives 7.
    /// </summary>
    public static int GetLifeSteal(CharMainHandle chr, int Damage)
    {
        var mod = 0;
        mod += GetTotalModifier(chr, ConditionType.LifeSteal);
        return Damage * mod / 100;
    }
    /// <summary>
    /// Returns 0 when the current player's traits ignore Retaliation. Otherwise it is a truncated
    /// percentage of Damage, like GetLifeSteal.
    /// </summary>
    public static int GetRetaliationDamage(CharMainHandle chr,int Damage)
    {
        if (TraitManager.IgnoreConditionCheck(TurnManager.CurrentPlayer,ConditionType.Retaliation))
        {
            return 0;
        }
        var mod = 0;
        mod += GetTotalModifier(chr, ConditionType.Retaliation);
        return Damage * mod / 100;
    }

    /// <summary>
    /// Reads Amonth from the definition, not from the instance. For Intensity stacking it
    /// multiplies Amonth by the number of active instances, e.g. Amonth 2 with three instances
    /// gives 6. Other stack types give Amonth once if any instance is present.
    /// </summary>
    public static int GetTotalModifier(CharMainHandle chr, ConditionType type)
    {
        if (chr.ActiveConditons == null)
        {
            Debug.LogError("ActiveConditons of " + chr.name + " was null!");
            return 0;
        }

        // Returning before the lookup means a type without a definition only throws when chr has
        // conditions.
        if (chr.ActiveConditons.Count == 0)
        {
            return 0;
        }
        var cond = GetConditionByType(type);

        if (cond.StackType == ConditionStackType.Intensity)
        {
            var conditions = chr.ActiveConditons.Where(x => x.ConditionApplied.Type == type);
            return cond.Amonth * conditions.Count();
        }

        if (chr.ActiveConditons.Any(x => x.ConditionApplied.Type == type))
        {
            return cond.Amonth;
        }

        return 0;
    }

    /// <summary>
    /// Returns the first matching instance, or null if there is none or chr or its list is null.
    /// </summary>
    public static ConditionCoolDownPair GetActiveCondition(CharMainHandle chr, ConditionType Type)
    {
        if (chr == null || chr.ActiveConditons == null)
        {
            return null;
        }
        return chr.ActiveConditons.Find(x => x.ConditionApplied.Type == Type);
    }

    /// <summary>
    /// A lazy iterator: nothing is read until it is enumerated, and then enemies come first,
    /// followed by the party. Invisible characters are skipped even when invulnerable.
    /// </summary>
    public static IEnumerable<HexTileHandler> GetNonTargatableHex()
    {
        foreach (var pl in BattleSetter.Instance.Enemies)
        {
            if (pl.isInvisible)
            {
                continue;
            }
            var charCond = pl.ActiveConditons.Find(x => x.ConditionApplied.Type == ConditionType.Invulnerability);
            if (charCond != null)
            {
                // Yields the current hex of each targetable fighter that has Invulnerability.
                yield return pl.CurrentHex;
            }
        }
        foreach (var pl in PartyManager.AllParty)
        {
            if (pl.isInvisible)
            {
                continue;
            }
            var charCond = pl.ActiveConditons.Find(x => x.ConditionApplied.Type == ConditionType.Invulnerability);
            if (charCond != null)
            {
                yield return pl.CurrentHex;
            }
        }
    } 

    /// <summary>
    /// Returns the fixed score listed for each type, and 2 for any type not listed.
    /// </summary>
    public static int GetConditionPoint(ConditionType condition)
    {
        switch (condition)
        {
            case ConditionType.Absorb:
                return 5;
            case ConditionType.Aegis:
                return 2;
            case ConditionType.Concentration:
                return 2;
            case ConditionType.Reduction:
                return 3;
            case ConditionType.Defiance:
                return 4;
            case ConditionType.Desperation:
                return 2;
            case ConditionType.Fury:
                return 2;
            case ConditionType.Haste:
                return 4;
            case ConditionType.Hidden:
                return 4;
            case ConditionType.Invulnerability:
                return 6;
            case ConditionType.LifeSteal:
                return 3;
            case ConditionType.Might:
                return 3;
            case ConditionType.Precision:
                return 2;
            case ConditionType.Protection:
                return 4;
            case ConditionType.Regeneration:
                return 3;
            case ConditionType.Retaliation:
                return 4;
            case ConditionType.Rewind:
                return 3;
            case ConditionType.Stability:
                return 4;
            case ConditionType.Vigor:
                return 4;
            case ConditionType.Agony:
                return -2;
            case ConditionType.Bleeding:
                return -2;
            case ConditionType.Blind:
                return -3;
            case ConditionType.BonePore:
                return -2;
            case ConditionType.Burning:
                return -2;
            case ConditionType.Charm:
                return -3;
            case ConditionType.Chilled:
                return -2;
            case ConditionType.Confusion:
                return -4;
            case ConditionType.Crippled:
                return -3;
            case ConditionType.Dazed:
                return -2;
            case ConditionType.Disarm:
                return -5;
            case ConditionType.Fear:
                return -6;
            case ConditionType.Immobilized:
                return -3;
            case ConditionType.MortalWounds:
                return -2;
            case ConditionType.Poison:
                return -2;
            case ConditionType.Taunt:
                return -3;
            case ConditionType.Tormented:
                return -5;
            case ConditionType.Trauma:
                return -2;
            case ConditionType.Vulnerable:
                return -2;
            case ConditionType.Weakness:
                return -3;

        }
        return 2;
    }

    #endregion
}
