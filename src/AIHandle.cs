/*
 * Drives a computer-controlled unit's turn on the hex map. It runs a delayed movement step, then
 * picks a power and a target hex for the attack and utility phases. Movement builds candidate
 * tiles tagged with the enemies that could reach each one, lets CalculateMisc pick a utility power
 * and target (which may narrow those tiles), and then chooses a tile by how weak the enemies its
 * attacks could hit are and how exposed the tile is. ChoosePower returns an index into the unit's
 * power arrays, and ChooseHexForPower reports a hex through a callback. In the attack phase that
 * hex is the MaxHitHex left by ChooseAttackPower, so ChooseAttackPower must run first. Utility
 * choices carry over from movement through MiscList, MiscPower and MiscTarget; Awake's handler
 * clears the first two at each turn start.
 */
using Zalrinix.Hexagons;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// This is for handling AI turns
/// </summary>
public class AIHandle : MonoBehaviour {
    /// <summary>
    /// Candidate destination paired with the enemies whose best attack range plus speed reaches it;
    /// fewer such enemies means a safer tile.
    /// </summary>
    class HexAIData
    {
        public HexTileHandler tile;
        public CharMainHandle[] enemiesThatCanHitMe;
    }
    private CharMainHandle charInside;
    /// <summary>
    /// Built lazily with Select, so each enumeration recomputes the threat lists and creates new
    /// HexAIData objects. ApplyToTheseGuys replaces it with a filtered sequence to keep only tiles
    /// in range of a utility target, and ChoosePower sets it to the current tile alone when no
    /// movement step computed it.
    /// </summary>
    IEnumerable<HexAIData> attackableTiles;

    /// <summary>
    /// Utility power chosen by CalculateMisc for MiscTarget; null means no targeted utility choice
    /// was made and ChoosePower falls back to its own picks.
    /// </summary>
    Power MiscPower;
    CharMainHandle MiscTarget;
    /// <summary>
    /// Utility powers off cooldown for this turn, built by CalculateMisc; null tells ChoosePower
    /// that nothing was computed yet this turn.
    /// </summary>
    Power[] MiscList;
    /// <summary>
    /// Hex with the highest damage score found by ChooseAttackPower; ChooseHexForPowerMidCall
    /// returns it unchanged in the attack phase.
    /// </summary>
    HexTileHandler MaxHitHex;
    int ChosenAttackPower = -1;

    /// <summary>
    /// Static and keyed by target alone, so it is shared by every AIHandle and an entry is only
    /// valid for the power being scored; ChooseAttackPower clears it before scoring each power.
    /// </summary>
    private static Dictionary<CharMainHandle, int> DamageCache = new Dictionary<CharMainHandle, int>();

	/// <summary>
	/// The turn-start handler drops last turn's utility picks so that ChoosePower recomputes them
	/// unless this turn's movement step already did.
	/// </summary>
	void Awake () {
        charInside = transform.GetComponent<CharMainHandle>();
        charInside.TurnStarted += ()=> {
            MiscList = null;
            MiscPower = null;
        };
	}

    public void DoMovementTurn()
    {
        // Runs the helper by name after one second, so renaming DoMovementTurnHelper silently
        // stops the AI from moving.
        Invoke("DoMovementTurnHelper", 1f);
    }

    void DoMovementTurnHelper()
    {
        HexManager.Instance.CleanMovementHex();

        // Start from your own Hex
        IEnumerable<HexTileHandler> hexesToLookAt = charInside.CurrentHex.GetMovementHexes(ConditionManager.GetSpeed(charInside)).Concat(charInside.CurrentHex);

        // A taunt forces the target to be its caster; with no enemies at all the phase ends
        // without moving.
        CharMainHandle closestTarget = GetClosestTarget();
        if (closestTarget == null)
        {
            TurnManager.Instance.EndPhase(charInside);
            return;
        }
        HexTileHandler MovementHex = null;
        // Only when an attack power is off cooldown does the AI weigh tiles by threat and attack
        // value; otherwise it simply closes distance to the target.
        if (HasSomeAttackPower())
        {
            // Hidden or invulnerable enemies are left out both as threats and as targets.
            CharMainHandle[] allEnemies = TurnManager.Instance.AllCharacters.Where(x => x.SaveData.CharSide != charInside.SaveData.CharSide && !HasHiddenOrProt(x)).ToArray();
            // An enemy threatens a tile when the hex distance is at most its longest usable attack
            // range plus its speed.
            attackableTiles = hexesToLookAt.Select(x => new HexAIData()
            {
                tile = x,
                enemiesThatCanHitMe = allEnemies.Where(y => HexCoord.Distance(y.CurrentHex.HexCoordInside, x.HexCoordInside) <= GetRangeofChar(y)).ToArray()
            });
            // Must run after attackableTiles is set and before it is scored, because a chosen
            // utility target can narrow the candidate tiles.
            CalculateMisc();

            List<HexAIData> TilesToFocus;

            // With no visible enemies every candidate is kept and ranked only by crowding below.
            if (allEnemies.Length == 0)
            {
                TilesToFocus = attackableTiles.ToList();
            }
            else
            {
                // Keeps the tiles from which some usable attack gets the lowest weakness score
                // against enemies in its area.
                TilesToFocus = BestMoveForMostEnemyHit(attackableTiles);
            }

            bool IAmEnraged = charInside.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Enrage);
            HexAIData AttackTile;
            if (IAmEnraged)
            {
                // An enraged unit ignores the ranking and takes any focused tile at random.
                AttackTile = TilesToFocus.RandomItem();
            }
            else if (allEnemies.Length == 0)
            {
                // Fewest occupied neighbours first; the random key, drawn once per tile by
                // OrderBy, breaks ties between equally open tiles.
                AttackTile = TilesToFocus.OrderBy(x => x.tile.Neighbours.Count(y => y != null && y.charInside != null)).ThenBy(y => UnityEngine.Random.Range(1, 42)).FirstOrDefault();
            }
            else
            {
                // Ranks by fewest threatening enemies, then fewest occupied neighbours, then the
                // largest summed distance from those enemies. For example, a tile threatened by
                // one enemy beats one threatened by two, however crowded it is.
                AttackTile = TilesToFocus.OrderBy(x => x.enemiesThatCanHitMe.Length).ThenBy(x => x.tile.Neighbours.Count(y => y != null && y.charInside != null)).ThenByDescending(x => x.enemiesThatCanHitMe.Sum(y => HexCoord.Distance(y.CurrentHex.HexCoordInside, x.tile.HexCoordInside))).FirstOrDefault();
            }
            // TilesToFocus can be empty when no attack reaches a low enough score, and then the
            // unit just approaches the target.
            if (AttackTile != null)
            {
                MovementHex = AttackTile.tile;
            }else
                MovementHex = FindClosestHexToTarget(hexesToLookAt, closestTarget.CurrentHex);
        }else
            MovementHex = FindClosestHexToTarget(hexesToLookAt, closestTarget.CurrentHex);

        // Tormented units lose health by moving, so the move is dropped when distance plus a
        // margin of two reaches current health. For example, health 5 and distance 3 gives 3 + 2
        // >= 5, so the unit stays and the phase ends.
        if (charInside.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Tormented))
        {
            if(!charInside.ActiveConditons.Any(x=> x.ConditionApplied.Type == ConditionType.Invulnerability))
            {
                int dist = HexCoord.Distance(charInside.CurrentHex.HexCoordInside, MovementHex.HexCoordInside);
                if (dist + 2 >= charInside.CurrentHealth )
                {
                    MovementHex = null;
                }
            }
        }
        
        if (MovementHex == null)
        {
            TurnManager.Instance.EndPhase(charInside);
            return;
        }
        // The phase ends only from the move-finished callback, so turn order waits for the
        // movement to complete.
        charInside.MoveToHex(MovementHex, () => {

            TurnManager.Instance.EndPhase(charInside);
        });
    }

    /// <summary>
    /// Scores each candidate tile for each usable attack power and each hex that power could aim at
    /// from there. The score is the Multipy of each enemy's (health + buff modifier) / (max health
    /// + 2) in the power's area, divided by the enemy count. Only the tiles tied at the lowest
    /// score are returned, and a tile can appear more than once when several aims tie, which
    /// weights a later random pick toward it.
    /// </summary>
    List<HexAIData> BestMoveForMostEnemyHit(IEnumerable<HexAIData> tileSearch)
    {
        Power[] AttackPowers = ActiveAttackPowers(charInside);
        CharacterSide enemy = EnemySide();

        // Starting at 1 means a tile is kept only when its score is at most 1; enemies whose
        // modifier pushes the ratio above 1 never make a tile attractive.
        float lowestHealth = 1f;
        List <HexAIData> ListOfMaxedHexes = new List<HexAIData>();

        bool IAmTormented = charInside.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Tormented);
        foreach (var value in tileSearch)
        {
            HexAIData moveTile = value;
            foreach (Power power in AttackPowers)
            {
                IEnumerable<HexTileHandler> hexesToLookAt;
                if (power.Target == PowerTarget.self)
                    hexesToLookAt = new HexTileHandler[] { moveTile.tile };
                else
                {
                    
                    HexSearchType HexType = CharMainHandle.GetSearchTypeFromPowerTarget(power.Target);
                    hexesToLookAt = moveTile.tile.CalculateHex(HexType, charInside.GetRangeOfPower(power));
                    if (power.ExludeCasterHex)
                    {
                        hexesToLookAt = hexesToLookAt.Where(x => x != moveTile.tile);
                    }
                }
                foreach (HexTileHandler hex in hexesToLookAt)
                {
                    // Static shared field set to the power being scored while its radius hexes are
                    // gathered; it stays on the last scored power afterwards.
                    CharMainHandle.CurrentActivePower = power;
                    HexTileHandler[] hexRadiousToLook = hex.GetPowerRadiousHexes(power.Radious, moveTile.tile).Where(y => y.charInside != null && y.charInside.SaveData.CharSide == enemy
                        && !HasHiddenOrProt(y.charInside)).ToArray();
                    float health = hexRadiousToLook.Multipy(x => (float)(x.charInside.CurrentHealth + GetHealthModFromBuffs(x.charInside)) / (x.charInside.MaxHealth + 2)) / hexRadiousToLook.Length;
                    // For a tormented, non-invulnerable unit each hex moved adds 1.3, so a tile
                    // one step away with a raw score of 0.5 becomes 1.8 and loses to standing
                    // still.
                    if (IAmTormented)
                    {
                        if (charInside.ActiveConditons.All(x => x.ConditionApplied.Type != ConditionType.Invulnerability))
                        {
                            int dist = HexCoord.Distance(charInside.CurrentHex.HexCoordInside, moveTile.tile.HexCoordInside);

                            health += (dist * 1.3f);
                        }
                    }
                    if (health < lowestHealth)
                    {
                        ListOfMaxedHexes.Clear();
                        ListOfMaxedHexes.Add(moveTile);
                        lowestHealth = health;
                    }
                    else if (health == lowestHealth)
                    {
                        ListOfMaxedHexes.Add(moveTile);
                    }
                }
            }
        }
        return ListOfMaxedHexes;
    }

    /// <summary>
    /// Estimates extra effective health from conditions, to be added to current health when scoring
    /// targets. Damage-over-time conditions add to selfHeal, Regeneration subtracts, and Absorb's
    /// remaining counter goes into Reduce; all other conditions are skipped in the loop.
    /// </summary>
    private int GetHealthModFromBuffs(CharMainHandle chr)
    {
        bool enemy = chr.SaveData.CharSide != charInside.SaveData.CharSide;
        int selfHeal = 0;
        int Reduce = 0;
        foreach (ConditionCoolDownPair c in chr.ActiveConditons)
        {
            ConditionType conditionType = c.ConditionApplied.Type;
            if (conditionType != ConditionType.Regeneration)
            {
                if (conditionType != ConditionType.Bleeding && conditionType != ConditionType.Trauma && conditionType != ConditionType.Poison&& conditionType != ConditionType.Burning
                    && conditionType != ConditionType.Agony)
                {
                    if (conditionType == ConditionType.Absorb)
                    {
                        Reduce += c.OtherCounter;
                    }
                    continue;
                }
                selfHeal += c.ConditionApplied.Amonth;
            }
            else
            {
                selfHeal -= c.ConditionApplied.Amonth;
            }
        }
        // An enemy expected to die from damage over time, or any invulnerable character, gets max
        // - current + 6. With max 10 and current 4 that is 12, and (4 + 12) / (10 + 2) is about
        // 1.33, above the threshold of 1 used in BestMoveForMostEnemyHit.
        if ((enemy && selfHeal >= chr.CurrentHealth + Reduce)||chr.ActiveConditons.Any(x=>x.ConditionApplied.Type == ConditionType.Invulnerability))
        {
            return chr.MaxHealth - chr.CurrentHealth + 6;
        }
        int adders = 0;
        // Absorb counts half again on enemies, truncated to int: absorb 3 gives 4. Aegis counts
        // half by integer division, Vulnerable lowers the estimate, and Protection and Retaliation
        // add flat 2 and 4.
        adders += (int)(Reduce * (enemy ? 1.5f : 1));
        adders += ConditionManager.GetTotalModifier(chr, ConditionType.Reduction);
        adders += ConditionManager.GetTotalModifier(chr, ConditionType.Aegis) / 2;
        adders -= ConditionManager.GetTotalModifier(chr, ConditionType.Vulnerable);
        if (chr.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Protection))
        {
            adders += 2;
        }
        if (chr.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Retaliation))
        {
            adders += 4;
        }
        return adders;
    }
    /// <summary>
    /// Picks one utility power and target in a fixed priority: heal a wounded friend, then cleanse
    /// a debuffed friend, then strip a buff from an enemy; the first that finds a target wins. It
    /// also fills MiscList and classifies each power so later SpellType filters work.
    /// </summary>
    void CalculateMisc()
    {
        MiscPower = null;
        MiscTarget = null;


        // Sorted by absolute current health plus buff modifier over max health, so the
        // lowest-health friends are tried first.
        CharMainHandle[] friends = TurnManager.Instance.AllCharacters.Where(x => x.SaveData.CharSide == charInside.SaveData.CharSide).OrderBy(x => x.CurrentHealth + 
            ((float)GetHealthModFromBuffs(x) / x.MaxHealth)).ToArray();
        // This class draws on the first three utility powers of every party member whose cooldown
        // slot (3 + index) is zero.
        if (charInside.Stats.charClassNew == AnimatedClassType.Everking)
        {
            IEnumerable<Power> powers = null;
            foreach (CharMainHandle hero in PartyManager.AllParty)
            {
                int index = 0;
                IEnumerable<Power> curr = hero.Stats.MiscPowers.Where(x =>
                {
                    // The index counter lives in the lambda's closure, so the sequence is only
                    // correct when enumerated once; ToArray below does that.
                    return index < 3 ? hero.SaveData.CoolDownDurations[3 + index++] == 0 : false;
                });
                if (powers == null)
                    powers = curr;
                else
                    powers = powers.Concat(curr);
            }
            
            MiscList = powers.ToArray();
        }
        else
        {
            int index = 0;
            MiscList = charInside.Stats.MiscPowers.Where(x =>
            {
                // Only the first three utility powers are considered, each matched to its cooldown
                // slot by enumeration order.
                return index < 3 ? charInside.RemainingCoolDownOfPower(TurnManager.TurnPhases.Utility, index++) == 0 : false;
            }).ToArray();
        }
        foreach (var value in MiscList)
        {
            FindTypeOfPower(value);
        }
        Power heal = MiscList.FirstOrDefault(x => x.SpellType == SpellType.Heal);
        if (heal != null)
        {
            // A friend qualifies when missing at least the power's AINumber of health, for example
            // 4 or more for a power with AINumber 4.
            if (ApplyToTheseGuys(heal, x => x.CurrentHealth <= x.MaxHealth - heal.AINumber, friends))
                return;
        }


        // Immobilized or disarmed friends come first; Union then appends the remaining friends in
        // their original order without duplicates.
        IEnumerable<CharMainHandle> debuffed = friends.Where(x => x.ActiveConditons.Any(y => y.ConditionApplied.Type == ConditionType.Immobilized || y.ConditionApplied.Type == ConditionType.Disarm)).Union(friends);
        if (ApplyToTheseGuys(MiscList.FirstOrDefault(x => x.SpellType == SpellType.RemoveDebuff), x => x.ActiveConditons.Any(y => !y.ConditionApplied.IsBuff), debuffed))
            return;

        CharMainHandle[] enemies = TurnManager.Instance.AllCharacters.Where(x => x.SaveData.CharSide != charInside.SaveData.CharSide).OrderBy(x => (float)x.CurrentHealth / x.MaxHealth).ToArray();
        if (ApplyToTheseGuys(MiscList.FirstOrDefault(x => x.SpellType == SpellType.RemoveEnemyBuff), x => x.ActiveConditons.Any(y => y.ConditionApplied.IsBuff), enemies))
            return;
    }
    /// <summary>
    /// Walks the candidates in order and takes the first one the comparer accepts and the power can
    /// reach. The caster itself always counts as reachable. Any other candidate needs at least one
    /// candidate tile within the power's range, and those tiles then become attackableTiles so the
    /// movement step ends within reach. Returns false for a null power or when no candidate fits.
    /// </summary>
    bool ApplyToTheseGuys(Power pwr, System.Func<CharMainHandle, bool> comparer, IEnumerable<CharMainHandle> friends)
    {
        if (pwr == null)
            return false;
        foreach (CharMainHandle chr in friends)
        {
            if (comparer(chr))
            {
                if (chr == charInside)
                {
                    MiscTarget = chr;
                    MiscPower = pwr;
                    return true;
                }
                // Without candidate tiles a non-self target cannot be checked for reach, so it is
                // passed over.
                if (attackableTiles == null)
                    continue;
                int powerRange = charInside.GetRangeOfPower(pwr);
                var t = attackableTiles.Where(x =>
                {
                    if (x == null)
                        return false;
                    int dist = HexCoord.Distance(x.tile.HexCoordInside, chr.CurrentHex.HexCoordInside);
                    return !(dist > powerRange);
                });
                if (t.Any())
                {
                    attackableTiles = t;
                    MiscTarget = chr;
                    MiscPower = pwr;
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Threat reach of a character: its longest usable attack range plus its speed, or 0 for a null
    /// or destroyed character.
    /// </summary>
    private int GetRangeofChar(CharMainHandle chr)
    {
        if (chr == null || chr.gameObject == null)
        {
            return 0;
        }
        return GetMaxAttackRange(chr) + ConditionManager.GetSpeed(chr);
    }
    private int GetMaxAttackRange(CharMainHandle chr)
    {
        if (chr == null || chr.gameObject == null)
        {
            return 0;
        }
        Power[] AttackPowers = ActiveAttackPowers(chr);

        if (AttackPowers.Length == 0)
        {
            return 0;
        }
        return AttackPowers.Max(x => chr.GetRangeOfPower(x));
    }
    /// <summary>
    /// The AI's own unit needs powers fully off cooldown; other characters also count powers with
    /// one turn of cooldown left. The index counter matches each power to its slot and relies on a
    /// single enumeration by ToArray.
    /// </summary>
    Power[] ActiveAttackPowers(CharMainHandle chr)
    {
        int index = 0;
        int cooldown = charInside == chr ? 0 : 1;
        return chr.Stats.AttackPowers.Where(x => chr.RemainingCoolDownOfPower(TurnManager.TurnPhases.Attack, index++) <= cooldown).ToArray();
    }
    /// <summary>
    /// Find cloest hex of target to attack
    /// </summary>
    /// <returns></returns>
    HexTileHandler FindClosestHexToTarget(IEnumerable<HexTileHandler> tiles, HexTileHandler target)
    {
        // Strict comparison keeps the first tile among equally close ones; an empty input returns
        // null.
        float minDistance = float.MaxValue;
        HexTileHandler closestTile = null;
        foreach (HexTileHandler h in tiles)
        {
            int distanceHexToTarget = HexCoord.Distance(target.HexCoordInside, h.HexCoordInside);
            if (distanceHexToTarget < minDistance)
            {
                closestTile = h;
                minDistance = distanceHexToTarget;
            }
        }
        return closestTile;
    }
    private CharMainHandle GetClosestTarget()
    {
        // A taunt overrides distance, even if the caster is far away.
        ConditionCoolDownPair taunt = ConditionManager.GetActiveCondition(charInside, ConditionType.Taunt);
        if (taunt != null)
            return taunt.Caster;

        // Unlike the movement step's enemy list, hidden and invulnerable characters are not
        // excluded here.
        IEnumerable<CharMainHandle> allEnemies = TurnManager.Instance.AllCharacters.Where(x => x.SaveData.CharSide != charInside.SaveData.CharSide);
        return allEnemies.MinElement(x => HexCoord.Distance(charInside.CurrentHex.HexCoordInside, x.CurrentHex.HexCoordInside));
    }
    /// <summary>
    /// Approximates an attack's value on one target by unrolling its effects against that target:
    /// each DamageEffect adds its amount and any other effect adds 1. For example, damage 3 and
    /// damage 2 plus one applied condition scores 6.
    /// </summary>
    int GetDamageCountForAttack(Power power, CharMainHandle target)
    {
        if (DamageCache.ContainsKey(target))
        {
            return DamageCache[target];
        }
        List<EffectBase> aggregateEffects = new List<EffectBase>();
        List<EffectBase> callQueue = new List<EffectBase>();

        foreach (EffectBase effect in power.Effects)
        {
            charInside.UnrollEffects(target, effect, aggregateEffects, callQueue);
        }

        int damage = 0;
        foreach (EffectBase effect in aggregateEffects)
        {
            if (effect is DamageEffect)
            {
                damage += (effect as DamageEffect).Amonth;
            }
            else
                damage += 1;
        }
        DamageCache.Add(target, damage);

        return damage;
    }
    /// <summary>
    /// Returns the index of the power to use in the current phase, or -1 to use none. In phases
    /// other than attack and utility it always returns 0.
    /// </summary>
    public int ChoosePower()
    {
        if (TurnManager.CurrentPhase == TurnManager.TurnPhases.Attack)
        {
            return ChooseAttackPower();
        }else if (TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility)
        {
            // Without an earlier movement computation this turn, the current tile is the only
            // candidate, so a target is accepted only if already in range from here.
            if (MiscList == null)
            {
                // Not chosen with the move: the tile the unit now stands on is the one candidate.
                attackableTiles = new HexAIData[] { new HexAIData() { tile = charInside.CurrentHex } };
                CalculateMisc();
            }
            if (MiscPower != null)
            {
                // This class replaces its utility power array with the single chosen power and
                // always answers index 0.
                if (charInside.Stats.charClassNew == AnimatedClassType.Everking)
                {
                    charInside.Stats.MiscPowers = new Power[] { MiscPower };
                    return 0;
                }
                return charInside.Stats.MiscPowers.IndexOf(MiscPower);
            }
            if (charInside.Stats.charClassNew == AnimatedClassType.Everking)
            {
                if (MiscList.Length == 0)
                    return -1;
                Power chosenPower = null;
                // Fallback order for this class: Absorb-applying powers, then heals, then
                // defensive powers, then anything, each picked at random within its group.
                chosenPower = MiscList.Where(x => x.Effects.Any(y => y is ApplyEffect && (y as ApplyEffect).ConditionType == ConditionType.Absorb)).RandomItem();
                if (chosenPower == null)
                    chosenPower = MiscList.Where(x => x.SpellType == SpellType.Heal).RandomItem();
                if (chosenPower == null)
                    chosenPower = MiscList.Where(x => x.SpellType == SpellType.Defensive).RandomItem();
                if(chosenPower == null)
                    chosenPower = MiscList.RandomItem();
                charInside.Stats.MiscPowers = new Power[] { chosenPower };
                return 0;
            }

            // Heal and cleanse powers reaching this point found no valid target in CalculateMisc,
            // so they are left out of the random pick.
            IEnumerable<Power> MiscNotInSpellTypes = MiscList.Where(x => x.SpellType != SpellType.Heal && x.SpellType != SpellType.RemoveEnemyBuff && x.SpellType != SpellType.RemoveDebuff);

            int MaxPowerRange = GetMaxAttackRange(charInside);
            // Charm is dropped when at most one enemy is within the unit's longest attack range.
            if (TurnManager.Instance.AllCharacters.Where(x => x.SaveData.CharSide != charInside.SaveData.CharSide &&
                (HexCoord.Distance(x.CurrentHex.HexCoordInside, charInside.CurrentHex.HexCoordInside) <= MaxPowerRange)).Count() <= 1)
            {
                MiscNotInSpellTypes = MiscNotInSpellTypes.Where(x => x.SpellType != SpellType.Charm);
            }

            Power[] MiscChoice = MiscNotInSpellTypes.ToArray();
            if (MiscChoice.Length == 0)
                return -1;
            return charInside.Stats.MiscPowers.IndexOf(MiscChoice.RandomItem());
        }
        else
        {
            return 0;
        }
    }
    int ChooseAttackPower()
    {
        // At 1 health under BonePore, and with no Invulnerability, Absorb or Reduction active, the
        // unit skips attacking.
        if (charInside.ActiveConditons.Any(x=>x.ConditionApplied.Type == ConditionType.BonePore) && charInside.CurrentHealth == 1)
        {
            if (charInside.ActiveConditons.All(x => x.ConditionApplied.Type != ConditionType.Invulnerability && x.ConditionApplied.Type != ConditionType.Absorb &&
                x.ConditionApplied.Type != ConditionType.Reduction) 
                )
                return -1;
        }
        ConditionCoolDownPair taunt = ConditionManager.GetActiveCondition(charInside, ConditionType.Taunt);

        CharMainHandle[] enemies;
        if (taunt != null)
            enemies = new CharMainHandle[] { taunt.Caster };
        else
            enemies = TurnManager.Instance.AllCharacters.Where(x => x.SaveData.CharSide != charInside.SaveData.CharSide).ToArray();

        enemies = enemies.Where(x => x.ActiveConditons.Any(y => y.ConditionApplied.Type == ConditionType.Invulnerability || y.ConditionApplied.Type == ConditionType.Hidden) == false).ToArray();

        int index = 0;
        // Only the first three attack powers with zero cooldown are scored; the index counter
        // relies on the foreach being the sequence's single enumeration.
        IEnumerable<Power> source = charInside.Stats.AttackPowers.Where(x => index < 3 ? charInside.RemainingCoolDownOfPower(TurnManager.TurnPhases.Attack, index++) == 0 : false);
        int maxHit = -1;
        Power maxPower = null;
        MaxHitHex = null;
        foreach (Power power in source)
        {
            // find the self-centered area that consist of all the hexes the power can reach, if the attack activates at hex
            // X, and what is the targeted type and number
            HexSearchType HexType = CharMainHandle.GetSearchTypeFromPowerTarget(power.Target);


            // The cache holds per-target scores for one power only, so it must be emptied before
            // each power.
            DamageCache.Clear();
            // A zero-range power that does not target its caster has no hexes to aim at and is
            // skipped.
            if (power.ModifiedRange == 0 && power.Target != PowerTarget.self)
            {
                //Nothing because it returns nothing
            }else
            {
                IEnumerable<HexTileHandler> hexesToLookAt;
                if (power.Target == PowerTarget.self)
                    hexesToLookAt = new HexTileHandler[] { charInside.CurrentHex };
                else
                {
                    int powerRange = charInside.GetRangeOfPower(power);
                    hexesToLookAt = charInside.CurrentHex.CalculateHex(HexType, powerRange);
                    if (power.ExludeCasterHex)
                    {
                        hexesToLookAt = hexesToLookAt.Where(x => x != charInside.CurrentHex);
                    }
                }
                
                //search all hexes for the enemies
                foreach (var Hextile in hexesToLookAt)
                {
                    // Score of aiming at this hex: the sum of damage counts over the valid enemies
                    // inside the power's area.
                    int timesHit = Hextile.GetPowerRadiousHexes(power.Radious, charInside.CurrentHex)
                        .Where(x => x.charInside != null && enemies.Contains(x.charInside)).Sum(x => GetDamageCountForAttack(power, x.charInside));

                    if (timesHit == 0)
                    {

                    }
                    else if (timesHit > maxHit)
                    {
                        maxHit = timesHit;
                        maxPower = power;
                        MaxHitHex = Hextile;
                    }
                }
            }
        }



        if (maxPower == null)
        {
            return -1;
        }
        return charInside.Stats.AttackPowers.IndexOf(maxPower);
    }
    /// <summary>
    /// Unlike ChooseAttackPower, this checks every attack slot, not just the first three.
    /// </summary>
    bool HasSomeAttackPower()
    {
        for(int i = 0; i < charInside.Stats.AttackPowers.Length; i++)
        {
            if (charInside.RemainingCoolDownOfPower(TurnManager.TurnPhases.Attack, i) <= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Choose a hex for the power
    /// </summary>
    /// <param name="List"></param>
    /// <param name="power"></param>
    /// <param name="callback"></param>
    public void ChooseHexForPower(IEnumerable<HexTileHandler> List, Power power, Action<HexTileHandler> callback)
    {
        StartCoroutine(ChooseHexForPowerMidCall(List, power, callback));
    }

    /// <summary>
    /// In the attack phase the offered hex list is ignored in favour of MaxHitHex. A null answer
    /// reaches the callback at once, while a real hex arrives after a 0.3 second pause.
    /// </summary>
    IEnumerator ChooseHexForPowerMidCall(IEnumerable<HexTileHandler> List, Power power, Action<HexTileHandler> callback)
    {
        HexTileHandler h;
        if (TurnManager.CurrentPhase == TurnManager.TurnPhases.Attack)
        {
            h = MaxHitHex;
        }
        else
        {
            h = ChooseHexForPowerHelper(List, power);
        }
        if (h == null)
        {
            callback.Invoke(null);
        }
        else
        {
            yield return new WaitForSeconds(0.3f);
            callback.Invoke(h);
        }
    }

    /// <summary>
    /// Picks a utility or attack hex from the offered list. A utility target chosen earlier is
    /// aimed at first, then a taunt caster, then the tile whose area holds the weakest valid
    /// characters of the side the power is meant for.
    /// </summary>
    HexTileHandler ChooseHexForPowerHelper(IEnumerable<HexTileHandler> List, Power power)
    {
        if (charInside.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.BonePore) && charInside.CurrentHealth == 1)
        {
            if (charInside.ActiveConditons.All(x => x.ConditionApplied.Type != ConditionType.Invulnerability && x.ConditionApplied.Type != ConditionType.Absorb &&
                x.ConditionApplied.Type != ConditionType.Reduction)
                )
                return null;
        }


        HexTileHandler[] CheckTheseHexes = List.ToArray();
        if (TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility)
        {
            if (MiscTarget != null)
            {
                var miscTargetTiles = List.Select(x =>
                    new
                    {
                        tile = x,
                        targets = x.GetPowerRadiousHexes(power.Radious, charInside.CurrentHex)
                        .Where(y =>
                        {
                            return y.charInside != null && y.charInside.SaveData.CharSide == MiscTarget.SaveData.CharSide;
                        }).ToArray()
                    }).Where(x => x.targets != null && x.targets.Length > 0);
                // Among tiles hitting MiscTarget's side, the one covering the most such characters
                // that still includes MiscTarget's own hex is chosen.
                var TheHex = miscTargetTiles.OrderByDescending(x => x.targets.Length).Where(x => x.targets.Contains(MiscTarget.CurrentHex)).FirstOrDefault();

                if (TheHex != null)
                {
                    return TheHex.tile;
                }
                print("Somehow selected misc is out of range");
            }
        }
        ConditionCoolDownPair taunt = ConditionManager.GetActiveCondition(charInside, ConditionType.Taunt);
        if (taunt != null)
        {
            // Under a taunt only the caster's hex is acceptable; if it is not offered, no hex is
            // chosen.
            return CheckTheseHexes.Contains(taunt.Caster.CurrentHex) ? taunt.Caster.CurrentHex : null;
        }

        //get power targeting type
        CharacterSide targetSide;
        if (TurnManager.CurrentPhase == TurnManager.TurnPhases.Attack)
        {
            targetSide = EnemySide();
        }
        else
        {
            FindTypeOfPower(power);
            // Heal, defensive and cleanse powers aim at the unit's own side; every other
            // classification aims at enemies.
            if (power.SpellType == SpellType.Heal || power.SpellType == SpellType.Defensive ||
                power.SpellType == SpellType.RemoveDebuff)
            {
                targetSide = charInside.SaveData.CharSide;
            }
            else
            {
                targetSide = EnemySide();
            }
        }

        var targetTiles = List.Select(x =>
            new
            {
                tile = x,
                targets = x.GetPowerRadiousHexes(power.Radious, charInside.CurrentHex)
                .Where(y =>
                {
                    return y.charInside != null && y.charInside.SaveData.CharSide == targetSide && !HasHiddenOrProt(y.charInside);
                }).ToArray()
            }).Where(x => x.targets != null && x.targets.Length > 0);
        // The lowest weakness score comes first, and on ties a tile with a character standing on
        // it is preferred.
        var orderedTileHexesByHealth = targetTiles.OrderBy(x =>
        {
            return x.targets.Multipy(y => (float)(y.charInside.CurrentHealth + GetHealthModFromBuffs(y.charInside))/(y.charInside.MaxHealth+2))/x.targets.Length;
        }).ThenByDescending(x => x.tile.charInside != null ? 1 : 0);
        var ValidHexTiles = orderedTileHexesByHealth.FirstOrDefault();
        if (ValidHexTiles != null)
        {
            // Avoids hitting characters this unit has charmed: the best-ranked tile whose area
            // contains none of them is used, otherwise the original best tile.
            CharMainHandle[] charmedGuys = charInside.CastedConditions.Where(x => x.ConditionApplied.Type == ConditionType.Charm).Select(x => x.Target).ToArray();
            if (charmedGuys.Length > 0)
            {
                var NonSelfCastedTile = orderedTileHexesByHealth
                    .Where(x => x.targets.All(y => charmedGuys.All(z=>z.CurrentHex != y))).FirstOrDefault();
                if (NonSelfCastedTile != null)
                    ValidHexTiles = NonSelfCastedTile;
            }

            if (ValidHexTiles.targets.Any(x => x.charInside.SaveData.CharSide == targetSide))
            {
                return ValidHexTiles.tile;
            }
        }

        return null;
    }

    private bool HasHiddenOrProt(CharMainHandle chr)
    {
        return chr.ActiveConditons.Any(c => c.ConditionApplied.Type == ConditionType.Hidden || c.ConditionApplied.Type == ConditionType.Invulnerability);
    }

    /// <summary>
    /// Any side other than Enemy is treated as the player side's opponent, which is Enemy.
    /// </summary>
    private CharacterSide EnemySide()
    {
        if (charInside.SaveData.CharSide == CharacterSide.Enemy)
            return CharacterSide.Player;
        return CharacterSide.Enemy;
    }

    /// <summary>
    /// Classifies a power once from its effects and stores the result on the Power object, so every
    /// later reader sees it; powers with a type already set are left alone.
    /// </summary>
    private void FindTypeOfPower(Power power)
    {
        if (power.SpellType != SpellType.NotSpecified)
            return;
        // A power counts as a heal if any effect not aimed at enemies heals or applies
        // Regeneration or Absorb.
        if(power.Effects.Any(x=>x.Allience != PowerAllience.Enemy && (x is HealEffect || 
            (x is ApplyEffect && ((x as ApplyEffect).ConditionType == ConditionType.Regeneration || (x as ApplyEffect).ConditionType == ConditionType.Absorb)))))
        {
            power.SpellType = SpellType.Heal;
            EffectBase amonthEffect = power.Effects.FirstOrDefault(x => x is HealEffect);
            if(amonthEffect != null)
            {
                power.AINumber = (amonthEffect as HealEffect).Amonth;
            }
            else
            {
                // Without a HealEffect, for example an Absorb-only power, the assumed heal amount
                // is 4.
                power.AINumber = 4;
            }
        }else if(power.Effects.Any(x=>x is RemoveRandomEffect))
        {
            RemoveRandomEffect removeRandom = power.Effects.First(x => x is RemoveRandomEffect) as RemoveRandomEffect;
            if (removeRandom.IsBuff)
            {
                power.SpellType = SpellType.RemoveEnemyBuff;
            }
            else
            {
                power.SpellType = SpellType.RemoveDebuff;
            }
        }
        else
        {
            // The first effect decides the remaining types, so Effects must not be empty; push and
            // pull are tested before the general movement effect type.
            EffectBase valueEffect = power.Effects[0];
            if(valueEffect is DamageEffect)
            {
                power.SpellType = SpellType.Offensive;
            }else if(valueEffect is ApplyEffect)
            {
                Condition c = ConditionManager.GetConditionByType((valueEffect as ApplyEffect).ConditionType);
                if(c.Type == ConditionType.Charm)
                {
                    power.SpellType = SpellType.Charm;
                }else
                    power.SpellType = c.IsBuff ? SpellType.Defensive : SpellType.Debilitate;
            }
            else if(valueEffect is PushEffect || valueEffect is PullEffect)
            {
                power.SpellType = SpellType.Control;
            }
            else if(valueEffect is MovementEffectBase)
            {
                power.SpellType = SpellType.Mobility;
            }else
                power.SpellType = SpellType.Offensive;
        }
    }
}
