/*
 * Drives one battle character on a hex grid: its health, saving and restoring its battle state,
 * turn handling for human and AI control, and the full resolution of a power. A power flows from
 * DoPower through DoSelectionPhase to FinishPower. FinishPower rolls hits into the static HitDict
 * and builds per-character effect lists. CastFX then spawns FX whose hit callbacks apply those
 * lists through ApplyEffectsToChar, DealDamage and TakeDamage. Two counters track FX still waiting
 * to hit and FX still running; when the second reaches zero EndCounterDone ends the phase, unless
 * a push, pull or after-burner move has claimed that job through CustomEndTurn. Movement goes
 * through MoveToHex and the PerHexHandle coroutine, and most state that must persist lives in
 * SaveData.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using UnityEngine;
using System.Xml.Serialization;
using Zalrinix.Hexagons;

/// <summary>
/// One component per character, called by managers and by other characters. CurrentActivePower,
/// HitDict, CharmedFX and PowerUseStarted are static, so every character shares them.
/// </summary>
public class CharMainHandle : MonoBehaviour
{

	#region variables

	/// <summary>
	/// Crit bands used by GetCriticalModifier. Each band is critRate / _balancePoint times its
	/// point value percent wide, so at a crit rate equal to _balancePoint the killing, deadly and
	/// critical bands are 1, 3 and 6 percent wide.
	/// </summary>
	private const float _balancePoint = 20f;			// Don't change
	private const float _glancingPoint = 10f;	
	private const float _criticalPoint = 6f;
	private const float _deadlyPoint = 3f;
	private const float _killingPoint = 1f;

    /// <summary>
    /// Seconds reserved per floating damage, heal or miss popup. flyOkTime is pushed this far ahead
    /// so the next popup on the same character waits instead of overlapping.
    /// </summary>
    private const float FlyAnimation = 0.8f;
    private const float ApplyConditionAnimation = 0.76f;
    /// <summary>
    /// Fixed move time for animationCode 3, replacing the distance-based time in MoveToHex.
    /// </summary>
    private const float LeapDuration = 0.28f;
    /// <summary>
    /// Vertical offset above the neck bone used to frame the captured portrait.
    /// </summary>
    private const float HeadDistance = 0.34f;
    /// <summary>
    /// Render layers swapped by GoInvisible: renderers sit on CharacterLayer normally and on
    /// HiddenLayer while hidden.
    /// </summary>
    private const int CharacterLayer = 9;
    private const int HiddenLayer = 6;
    public CharAnimationControl AnimationControl;
	public AIHandle AIControl;
	public HexTileHandler CurrentHex;
	public TopProfileHandle ProfileHandle;

	public ParticleSystem[] BloodEffect;

	/// <summary>
	/// Upgrades owned by this character. GetSaveData saves them by name with their cooldowns, and
	/// RestoreSaveData rebuilds them as clones.
	/// </summary>
	public List<TraitManager.Upgrade> CharacterUpgrades = new List<TraitManager.Upgrade> ();
	/// <summary>
	/// Conditions on this character. ApplyCondition keeps conditions of the same type next to each
	/// other, and RemoveCondition also unlinks each one from its caster's CastedConditions.
	/// </summary>
	public List<ConditionCoolDownPair> ActiveConditons = new List<ConditionCoolDownPair>();
	/// <summary>
	/// Conditions this character has placed on others; the mirror of their ActiveConditons entries.
	/// </summary>
	public List<ConditionCoolDownPair> CastedConditions = new List<ConditionCoolDownPair>();
	
	#region Stats

	public CharacterStatHolder Stats;
    public WeaponManager.Weapon CurrentWeapon;
	public int FaceIndex;

	#endregion

	#region HealthRelated

	/// <summary>
	/// Cached max health, where -1 means not yet computed. Nothing here resets it to -1, so
	/// CalculateMaxHealth must be called again after stats or upgrades change.
	/// </summary>
	private int _calculatedMaxHealth = -1;
	/// <summary>
	/// Health is stored in SaveData so it is saved with the battle. Every set, even to the same
	/// value, raises HealthChanged and notifies TraitManager.
	/// </summary>
	public int CurrentHealth {
		get {
			return SaveData._currentHealth;
		}
		set {
            SaveData._currentHealth = value;
			if (HealthChanged != null)
			{
				HealthChanged(SaveData._currentHealth);
			}
			TraitManager.HealthChanged (this);
		}
	}
	public int MaxHealth {
		get {
			if(_calculatedMaxHealth == -1) {
				CalculateMaxHealth();
			}
			return _calculatedMaxHealth;
		}
	}

	#endregion

	public CharMainHandleBattleData SaveData;
	/// <summary>
	/// True when this character is AI-driven: both sides use AI, it is an enemy while enemy AI is
	/// on, or it is flagged AIAlly.
	/// </summary>
	public bool hasAI {
		get {
			return  SingletonWithFullInspector<BattleSetter>.Instance.UseAIForBothSides ||
				(SaveData.CharSide == CharacterSide.Enemy && SingletonWithFullInspector<BattleSetter>.Instance.UseAI) ||
				AIAlly;
		}
	}

	public bool AIAlly;

	#region Movement Related

	/// <summary>
	/// Rewind visuals: a pull effect at the turn's starting hex and dust parented to the character.
	/// A non-null value means they are showing.
	/// </summary>
	private Transform rewindPullInst;
	private Transform rewindDustInst;

	#endregion

	#region Power Execution Related

	public HexTileHandler StartingHexForTurn;
	/// <summary>
	/// Static, so only one charm marker exists at a time across all characters.
	/// </summary>
	private static Transform CharmedFX;
	/// <summary>
	/// Static: the power currently being selected or resolved by whichever character is acting.
	/// Null means a plain move.
	/// </summary>
	public static Power CurrentActivePower;
	/// <summary>
	/// The slot in SaveData.CoolDownDurations charged for CurrentActivePower, taken from
	/// GetPowerCooldownIndex.
	/// </summary>
	private int CurrentActivePowerCoolDownIndex;
	/// <summary>
	/// Index of the last power button pressed. A second press on the same self-target power
	/// confirms it in DoPower; -1 means none.
	/// </summary>
	private int lastClickedPowerIndex = -1;		

	/// <summary>
	/// Hexes inside the power's radius around the chosen target. CastFX may reorder this array for
	/// expanding FX, and later hit resolution uses that order.
	/// </summary>
	private HexTileHandler[] CurrentActiveTargets;
	private HexTileHandler CurrentAttackTargetHex;

	private class EffectTargetPair {
		public EffectBase effect;
		public HexTileHandler target;
		public EffectTargetPair(EffectBase effect, HexTileHandler target) {
			this.effect = effect;
			this.target = target;
		}
	}

	/// <summary>
	/// Set once a hit has consumed EffectsToAddToNextHit. FinishPowerHelper checks it after the
	/// target loop and then drops the pending effects.
	/// </summary>
	private bool EffectShouldBeRemoved;			// Ha ez true, akkor EffectsToAddToNextHit  NULL legyn, ha elslsz a castnl
	/// <summary>
	/// Extra effects unrolled into successful damage rolls in CalculateEffectsForTarget while
	/// non-null.
	/// </summary>
	public EffectBase[] EffectsToAddToNextHit;	// Add Next Power Effect effekt miatt

	/// <summary>
	/// Static event raised when any character starts a move or a power.
	/// </summary>
	public static event EventManager.EventHandler PowerUseStarted;
    public event EventManager.EventHandlerWithFloat HealthChanged;
    public event EventManager.EventHandlerConditionPair ConditionAdded;
    public event EventManager.EventHandlerConditionPair ConditionRemoved;
	public event EventManager.EventHandler TurnStarted;
	public event EventManager.EventHandler ConditionTimesChanged;


	/// <summary>
	/// Collected once, here, for the red hit flash. Sprites on inactive children or added later are
	/// not included.
	/// </summary>
	private void Start()
	{
		allSprites = GetComponentsInChildren<SpriteRenderer>();
	}

	/// <summary>
	/// Hit state per target for the current cast: 0 miss, 2 normal hit, 3 to 5 critical tiers. It
	/// is cleared at each cast, so every damage effect on one target in a cast shares one roll.
	/// </summary>
	private static Dictionary<CharMainHandle, int> HitDict = new Dictionary<CharMainHandle, int>();
	/// <summary>
	/// Per-character effect lists built in FinishPowerHelper and taken when that character's FX hit
	/// lands. EffectsToSelf is keyed by the target whose hit releases the caster's self-effects.
	/// </summary>
	private Dictionary<CharMainHandle, List<EffectBase>> EffectsToEnemies = new Dictionary<CharMainHandle, List<EffectBase>>();
	private Dictionary<CharMainHandle, List<EffectBase>> EffectsToSelf = new Dictionary<CharMainHandle, List<EffectBase>>();
	/// <summary>
	/// Teleport, leap, charge and after-burner effects of the current power; CastFX runs them
	/// instead of computing them per target.
	/// </summary>
	public EffectBase[] MovementEffects;

	/// <summary>
	/// True between starting a cast and the first CastFX. It stops the 3 s safety Invoke, or any
	/// second call, from casting twice.
	/// </summary>
	private bool waitingCastFX = false;
	/// <summary>
	/// Makes the caster's damage animation and the targets' knock-back reactions play only on the
	/// first FX hit of a cast.
	/// </summary>
	private bool PrimeHitDone = false;
	/// <summary>
	/// FX still waiting to deliver their hit. When this drops to zero, the main hit applies all
	/// remaining effect lists.
	/// </summary>
	private int NumberOfEffectsOnFlyForCast = 0;
	/// <summary>
	/// FX not yet finished. When this drops to zero, EndCounterDone wraps up the phase.
	/// </summary>
	private int NumberOfEffectsOnFly = 0;

	/// <summary>
	/// Set when this cast applied Hidden or BonePore, so EndCounterDone neither removes Hidden at
	/// once nor charges BonePore damage for the same cast.
	/// </summary>
	private bool HiddenJustAdded = false;
	private bool BonePoreJustAdded = false;

	/// <summary>
	/// When true, a push, pull or after-burner will call EndPhase, so EndCounterDone must not.
	/// </summary>
	private bool CustomEndTurn = false;
	private AfterBurnerEffect AfterBurner;
	/// <summary>
	/// Whether the after-burner per-hex action also runs on the final hex of the path.
	/// </summary>
	private bool DoActionForLastHex = true;

	[HideInInspector]
	private float flyOkTime = 0;

	/// <summary>
	/// Base health, plus the trait modifier, plus every IncreaseMaxHealth weapon upgrade. On
	/// difficulty 0 enemies keep four fifths by integer division, e.g. 53 becomes 212 / 5 = 42.
	/// </summary>
	public void CalculateMaxHealth()
	{
		_calculatedMaxHealth = Stats.Health +  TraitManager.StatModifier (this, CharacterStats.Health);

		foreach (IncreaseMaxHealth maxIncrease in GetActiveUpgrade<IncreaseMaxHealth>()) {
            _calculatedMaxHealth += maxIncrease.IncreaseBy;
        }

        if (SaveGameManager.GetDifficulty() == 0 && SaveData.CharSide == CharacterSide.Enemy) {
            _calculatedMaxHealth = (_calculatedMaxHealth * 4) / 5;
        }
	}

	/// <summary>
	/// Refreshes the snapshot in SaveData and returns that same object. Empty upgrade and condition
	/// lists are stored as null rather than as empty.
	/// </summary>
	public CharMainHandleBattleData GetSaveData()
	{
		SaveData.Index = GetIndex();
		SaveData.UpgradeWithCoolList = new List<Pair<string, int>>();
		foreach( TraitManager.Upgrade upgrade in CharacterUpgrades) {
			// Cooldowns live in TraitManager's shared dictionary, keyed by upgrade; a missing
			// entry saves as 0.
			int cool = SingletonWithFullInspector<TraitManager>.Instance.CoolDownDic.GetOrDefault(upgrade, 0);
			SaveData.UpgradeWithCoolList.Add(new Pair<string, int>(upgrade.Name, cool));
		}
		if (SaveData.UpgradeWithCoolList.Count == 0) {
			SaveData.UpgradeWithCoolList = null;
		}
		SaveData.ActiveConditons = ActiveConditons.Select(x => x.GetSave()).ToArray();        
        if (SaveData.ActiveConditons.Length == 0)
        {
            SaveData.ActiveConditons = null;
        }
		return SaveData;
	}

	/// <summary>
	/// First restore phase: adopts the save and, for a living character, places it on its hex and
	/// rebuilds its upgrades, facing and max health. Characters saved with health 0 are left
	/// unplaced and handled in RestoreSaveSecondPhase.
	/// </summary>
	public void RestoreSaveData(CharMainHandleBattleData save)
	{
		SaveData = save;
		name = SaveData.PlayerName;
        if (save._currentHealth != 0)
        {
		    TeleportToHex(Singleton<HexManager>.Instance.HexList[save.CurrentHex]);
		    if (save.UpgradeWithCoolList != null) {
			    CharacterUpgrades = new List<TraitManager.Upgrade>();
			    foreach (Pair<string, int> item in save.UpgradeWithCoolList) {
				    // Upgrades are matched by name. Unknown names are logged and skipped, and a
				    // repeated name is added once, as a clone.
				    var trait = SingletonWithFullInspector<TraitManager>.Instance.AllUpgrades.FirstOrDefault( x => x.Name == item.First );
				    if (trait == null) {
					    Debug.LogError("Trait not found on name " + item.First);
					    continue;
				    }
				    if (CharacterUpgrades.Any(x => x.Name == trait.Name)) { continue; }
				    CharacterUpgrades.Add(trait.GetClone());
				    // The saved cooldown is written only when the dictionary has no entry for that
				    // upgrade yet, so an existing value wins.
				    if (!SingletonWithFullInspector<TraitManager>.Instance.CoolDownDic.ContainsKey(trait)) {
					    SingletonWithFullInspector<TraitManager>.Instance.CoolDownDic.Add(trait, item.Second);
				    }
			    }
		    }
		    // ResetFlipDirection overwrites SaveData.ReverseDirection, so the saved value is read
		    // first. The reset gives the default facing, and one extra flip restores a reversed
		    // one.
		    if (SaveData.ReverseDirection) {
			    ResetFlipDirection();
			    FlipDirection();
		    } else {
			    ResetFlipDirection();
		    }
		    CalculateMaxHealth();
        }
    }

	/// <summary>
	/// Second restore phase: sends health to listeners and drops dead characters from the turn list
	/// and their hex, destroying non-heroes. It then rebuilds conditions and reoccupies the hex for
	/// living characters.
	/// </summary>
	public void RestoreSaveSecondPhase()
	{
        if (HealthChanged != null)
        {
            HealthChanged(SaveData._currentHealth);
        }

		if(SaveData._currentHealth == 0) {
			Singleton<TurnManager>.Instance.AllCharacters.Remove(this);
			if(CurrentHex != null && CurrentHex.charInside == this) {
				CurrentHex.charInside = null;
			}
			if(!PartyManager.IsItHero (this)) {
				Destroy (gameObject);
			}
		}

		// Each rebuilt condition is also added to its caster's CastedConditions, so a later
		// removal unlinks both sides.
		if (SaveData.ActiveConditons != null) {
			ActiveConditons = SaveData.ActiveConditons.Select (x => new ConditionCoolDownPair (x)).ToList ();
			foreach (ConditionCoolDownPair cond in ActiveConditons) {
				cond.Caster.CastedConditions.Add (cond);
			}
		}
        if (ConditionAdded != null) {
            foreach (ConditionCoolDownPair cond in ActiveConditons) {
                ConditionAdded(cond);
            }
        }
		if(SaveData._currentHealth != 0) {
			CurrentHex.charInside = this;
		}
	}

    /// <summary>
    /// Looks up this character's position in AllCharactersWithDead only while SaveData holds -1;
    /// after that the stored index is reused.
    /// </summary>
    public int GetIndex()
    {
        if(SaveData.Index == -1){
            
			SaveData.Index = Singleton<SaveGameManager>.Instance.AllCharactersWithDead.IndexOf(this);
        }
        return SaveData.Index;
    }

	/// <summary>
	/// Lazily yields every upgrade of type T across the weapon's active upgrade options. It reads
	/// CurrentWeapon directly, so the weapon must be set.
	/// </summary>
	public IEnumerable<T> GetActiveUpgrade<T>() where T : WeaponUpgradeType
	{
		foreach (var upgrade in this.CurrentWeapon.CurrentActiveUpgrades.SelectMany(x => x.Upgrades)) {
			if (upgrade is T) {
				yield return (T)upgrade;
			}
		}
	}

	/// <summary>
	/// Shows the rewind visuals once; later calls do nothing while the pull effect exists. It uses
	/// StartingHexForTurn, which DoMovementTurn sets first.
	/// </summary>
	public void StartRewindFX(){
		if (rewindPullInst != null) {
			return;
		}	
		rewindPullInst = Singleton<ConditionManager>.Instance.RewindPullPref.Spawn(StartingHexForTurn.GetPosInCharWorld());
		rewindDustInst = Singleton<ConditionManager>.Instance.RewindDustPref.Spawn ();
		rewindDustInst.SetParent(transform, false);
	}

	/// <summary>
	/// Plays a blast at the current position that carries the caller's callback, plus a second
	/// blast at the start hex if one is known, then removes the lingering rewind visuals.
	/// </summary>
	public void EndRewindFX(System.Action callback){
		var inst = Singleton<ConditionManager>.Instance.RewindBlastPref.Spawn (transform.position);
        inst.CastSpell(callback, () => Destroy(inst.gameObject));
		if (StartingHexForTurn != null) {
			var inst2 = Singleton<ConditionManager>.Instance.RewindBlastPref.Spawn (StartingHexForTurn.GetPosInCharWorld());
            inst2.CastSpell(null, () => Destroy(inst2.gameObject));
		}
		ClearRewindFX ();
	}

	public void ClearRewindFX(){
		if (rewindPullInst != null) {
			Destroy (rewindPullInst.gameObject);
		}
		if (rewindDustInst != null) {
			Destroy (rewindDustInst.gameObject);
		}
		rewindPullInst = null;
		rewindDustInst = null;
	}

	/// <summary>
	/// If this character is charmed, spawns the shared charm marker on the caster of the first
	/// charm condition.
	/// </summary>
	public void CheckCharmer(){
		var charmer = ActiveConditons.FirstOrDefault(x => x.ConditionApplied.Type == ConditionType.Charm);
		if (charmer != null) {
			var m = charmer.Caster;
			CharmedFX = Singleton<ConditionManager>.Instance.CharmerFXPref.Spawn ();
            CharmedFX.transform.SetParent(m.transform, false);
		}
	}

	public static void ClearCharmFX(){
		if (CharmedFX != null) {
			Destroy (CharmedFX.gameObject);
			CharmedFX = null;
		}
	}

	#endregion

#endregion

	#region Movement Related

	/// <summary>
	/// Begins the movement phase: records the start hex for rewind and shows rewind and charm
	/// markers. It then either offers move and power buttons plus movable hexes to the player or
	/// hands control to AIControl.
	/// </summary>
	public void DoMovementTurn()
	{
		moving = false;
		StartingHexForTurn = CurrentHex;
		if (ActiveConditons.Any (x => x.ConditionApplied.Type == ConditionType.Rewind)) {
			StartRewindFX ();
		}
		CheckCharmer ();

		AnimationControl.ResetAll();

		if (!hasAI)
		{
			CurrentActivePower = null;
			Singleton<BattleUIManager>.Instance.ShowActionButtons(this, true);
			CreateMovementHex();
		}
		else
		{
			AIControl.DoMovementTurn();
		}
	}


    /// <summary>
    /// Clears old highlights, marks every hex reachable at the current speed as movable, then marks
    /// the current hex as the start.
    /// </summary>
    private void CreateMovementHex()
	{
        Singleton<HexManager>.Instance.CleanMovementHex(true);
        foreach (HexTileHandler hex in (CurrentHex.GetMovementHexes(ConditionManager.GetSpeed(this, false))))
        {
            hex.SetHexColorState(HexState.Movable);
        }
        CurrentHex.SetAsStartingTile();
	}

	#endregion

	#region AttackPhase Execution Related

	/// <summary>
	/// Begins the attack phase. The AI path runs after 0.2 s through Invoke by method name, so
	/// DoAIAttackTurn must keep that name.
	/// </summary>
	public void DoAttackTurn()
	{
		lastClickedPowerIndex = -1;
		if (!hasAI)
		{
			Singleton<BattleUIManager>.Instance.ShowActionButtons(this, true);
		}
		else
		{
			Invoke("DoAIAttackTurn", 0.2f);
		}
	}

	/// <summary>
	/// Asks the AI for a power index, where -1 passes. Any exception ends the phase so the battle
	/// does not stall.
	/// </summary>
	private void DoAIAttackTurn()
	{
        try
        {
		int power = AIControl.ChoosePower();
            if (power == -1)
		{
			// Pass turn
			Singleton<TurnManager>.Instance.EndPhase(this);
			return;
		}

		DoPower(power);
        }
        catch (Exception e)
        {
            Singleton<TurnManager>.Instance.EndPhase(this);
            Debug.LogError("DoAIAttackTurn : " + e);

        }
	}

	/// <summary>
	/// Selects a power. In the movement phase button 0 is a plain move and other buttons shift down
	/// by one, e.g. button 2 selects movement power 1. Self-target powers need a second press on
	/// the same index to cast; other powers show their target hexes.
	/// </summary>
	public void DoPower(int powerIndex)
	{
		AnimationControl.ResetAll();
		if (TurnManager.CurrentPhase == TurnManager.TurnPhases.Movement)
		{
			if (powerIndex == 0)
			{
				// Remove powered placketh
				CurrentActivePower = null;
				CreateMovementHex();
				return;
			}
			else
			{
				powerIndex--;
			}
		}
		// Indexes past the end of the power list are logged and ignored.
		if (Stats.GetCurrentPowerList().Length <= powerIndex)
		{
            Debug.Log("Non Exisiting power index called");
			return;
		}

		CurrentActivePower = Stats.GetCurrentPowerList()[powerIndex];
		CurrentActivePowerCoolDownIndex = GetPowerCooldownIndex(TurnManager.CurrentPhase, powerIndex);

		if (CurrentActivePower.Target == PowerTarget.self)
		{
			if (lastClickedPowerIndex == powerIndex)
			{
				FinishPower(CurrentHex);
			}
			else
			{
                Singleton<HexManager>.Instance.CleanMovementHex(true);
				DoSelectionPhase(new HexTileHandler[] { CurrentHex });
                if (!hasAI)
                {
                    CurrentHex.ForceMouseEnterEffect();
                }
			}
		}
		else
		{
            HexSearchType Type = GetSearchTypeFromPowerTarget(CurrentActivePower.Target);
            // A range of zero is logged, but the search still runs.
            if (CurrentActivePower.ModifiedRange == 0)
            {
                Debug.LogError(gameObject.name + "'s power " + CurrentActivePower.Name + " has 0 as a Range! Please check!");
            }
            int nubmber = GetRangeOfPower(CurrentActivePower);
            Singleton<HexManager>.Instance.CleanMovementHex(true);
            DoSelectionPhase(CurrentHex.CalculateHex(Type, nubmber));
		}
		lastClickedPowerIndex = powerIndex;
	}

    /// <summary>
    /// A base range of 0 or 1 is returned unchanged. Otherwise: ModifiedRange, plus RangeIncrease
    /// upgrades, capped to 1 by Blind, then plus the trait bonus only if still above 1. E.g. 3 + 1
    /// = 4 plus the trait bonus, or 1 under Blind.
    /// </summary>
    public int GetRangeOfPower(Power powerToCheck){

        if (powerToCheck.Range <= 1) { return powerToCheck.Range; }

        int Range = powerToCheck.ModifiedRange;
         
        // Get Range Upgrades
        foreach (RangeIncrease range in GetActiveUpgrade<RangeIncrease>())
        {
           Range += range.IncreaseBy;
        }

        // Check Blind

        if (ConditionManager.GetActiveCondition (this, ConditionType.Blind) != null) {
            Range = Mathf.Min(Range, 1);
        }



        // Dont modify range with BroadSword
        if (Range > 1) {
            Range += TraitManager.SkillRangeIncreaseModifier (this, TurnManager.CurrentPhase);
        }
        return Range;
    }

    /// <summary>
    /// Maps a power's target kind to a hex search. TargetEnemy, and any value not listed, fall to
    /// OccupiedEnemy.
    /// </summary>
    public static HexSearchType GetSearchTypeFromPowerTarget(PowerTarget Target)
    {
        HexSearchType Type;
        if (Target == PowerTarget.AnyHex)
        {
            Type = HexSearchType.All;
        }
        else if (Target == PowerTarget.EmptyHex)
        {
            Type = HexSearchType.Empty;
        }
        else if (Target == PowerTarget.MovableHex)
        {
            Type = HexSearchType.Movement;
        }
        else if (Target == PowerTarget.TargetAll)
        {
            Type = HexSearchType.OccupiedAll;
        }
        else if (Target == PowerTarget.TargetAlly)
        {
            Type = HexSearchType.OccupiedAlly;
        }
        else if (Target == PowerTarget.FlowerAlly)
        {
            Type = HexSearchType.FlowerAlly;
        }
        else if (Target == PowerTarget.FlowerEnemy)
        {
            Type = HexSearchType.FlowerEnemy;
        }
        else if (Target == PowerTarget.FlowerAll)
        {
            Type = HexSearchType.FlowerAll;
        }
        else
        {
            Type = HexSearchType.OccupiedEnemy;
        }
        return Type;
    }

	/// <summary>
	/// For humans: for non-self powers, colours in-range empty hexes that cannot be selected, then
	/// marks the selectable ones. For AI: lets AIControl pick, then finishes the power, or ends the
	/// phase when the pick is null.
	/// </summary>
	private void DoSelectionPhase(IEnumerable<HexTileHandler> selectableHexes)
	{
        // The filter is lazy, so it is materialised once into realSelectableHexes before both
        // uses.
        if (CurrentActivePower.ExludeCasterHex) {
            selectableHexes = selectableHexes.Where(x => x != CurrentHex);
        }
        var realSelectableHexes = (selectableHexes).ToArray();
		if (hasAI == false)
		{
			if (CurrentActivePower.Target != PowerTarget.self)
			{
                foreach (HexTileHandler hex in HexTileHandler.LastRangeSearch.Except(realSelectableHexes))
				{
					if (hex.charInside == null)
					{
						hex.SetHexColorState(HexState.InRangeEmpty);
					}
				}
			}
			foreach (HexTileHandler hex in realSelectableHexes)
			{
				hex.SetHexColorState(HexState.Targatable);
			}
		}
		else
		{
			AIControl.ChooseHexForPower(realSelectableHexes, CurrentActivePower, (target) => {
                if (target == null)
                {
                    Singleton<TurnManager>.Instance.EndPhase(this);
                }
                else
                {
                    FinishPower(target);
                }
            });
		}

	}

	/// <summary>
	/// Guards the cast: any exception ends the phase, is logged and is passed to
	/// ParseHandle.SendError.
	/// </summary>
	public void FinishPower(HexTileHandler TargetHex)
	{
        try { 
            FinishPowerHelper(TargetHex);
        }
        catch (Exception e)
        {
            Singleton<TurnManager>.Instance.EndPhase(this);
            Debug.LogError("FinishPower : " + e);
            ParseHandle.SendError("FinishPower : " + e);
        }
	}
    /// <summary>
    /// Commits a move or a power to TargetHex; a move onto the own hex just ends the phase. For a
    /// power it charges the cooldown, fixes the targets, rolls hits, builds effect lists for every
    /// target and starts the cast animation. The effects are applied later by CastFX and the FX hit
    /// callbacks.
    /// </summary>
    public void FinishPowerHelper(HexTileHandler TargetHex) 
	{

		// Acting in the attack phase uses up any MeleeCharge condition.
		if (TurnManager.CurrentPhase == TurnManager.TurnPhases.Attack) {
			var charge = ActiveConditons.FirstOrDefault(x => x.ConditionApplied.Type == ConditionType.MeleeCharge);
			if (charge != null) {
				RemoveCondition (charge, false);
			}
		}

        Singleton<TurnManager>.Instance.MakeSureGameDoesnotStuck();
		if (CurrentActivePower == null)
		{
			if (TargetHex == CurrentHex)
			{
				Singleton<TurnManager>.Instance.EndPhase(this);
				return;
			}
			Singleton<BattleUIManager>.Instance.RemoveAttackButtons();
			Singleton<HexManager>.Instance.TurnOffHighlight();
			Singleton<HistoryHandle>.Instance.AddCombatLog(name + " moves", true);

			MoveToHex(TargetHex, () =>
				{
					Singleton<TurnManager>.Instance.EndPhase(this);
				});
			if (PowerUseStarted != null) {
				PowerUseStarted ();
			}
		}
		else
		{
			// Casting a power in a player's movement phase clears the UsedMobility encounter flag.
			if (SaveData.CharSide == CharacterSide.Player && TurnManager.CurrentPhase == TurnManager.TurnPhases.Movement) {
				SaveGameManager.SetEncounterVariable("UsedMobility", false);
			}
            Singleton<HistoryHandle>.Instance.AddCombatLog(name + " casts " + CurrentActivePower.Name, true);
            Singleton<BattleUIManager>.Instance.RemoveAttackButtons();
            Singleton<HexManager>.Instance.TurnOffHighlight();

			// An Everking in the utility phase casts a party member's misc power. The cooldown
			// goes on the first party member owning that Power object, in its utility slot i + 3,
			// not on the Everking.
			if (Stats.charClassNew == AnimatedClassType.Everking && TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility) {
				bool stolen = false;
				foreach (var chart in PartyManager.AllParty) {
					for (int i = 0; i < chart.Stats.MiscPowers.Length; i++) {
						if (chart.Stats.MiscPowers [i] == CurrentActivePower) {
							chart.SaveData.CoolDownDurations [i + 3] += CurrentActivePower.CoolDown + 1;
							var fx = SingletonWithFullInspector<CharacterManager>.Instance.EverKingMiscStealFX.Spawn ();
							SoundManager.PlayFX (SingletonWithFullInspector<CharacterManager>.Instance.EverKingMiscStealSFX);
							fx.SetParent (chart.transform, false);
							stolen = true;
							break;
						}
					}
					if (stolen) {
						break;
					}
				}
			} else {
				// CoolDown + 1 is added, and DecreaseCoolDowns takes one off per call; e.g.
				// cooldown 2 stores 3.
				SaveData.CoolDownDurations [CurrentActivePowerCoolDownIndex] += CurrentActivePower.CoolDown + 1;
			}
            CurrentAttackTargetHex = TargetHex;
            // Casting on the own hex keeps the current facing.
            if(TargetHex != CurrentHex){
                CheckDirection(TargetHex.GetPosInCharWorld());
            }
            CurrentActiveTargets = CurrentAttackTargetHex.GetPowerRadiousHexes(CurrentActivePower.Radious, CurrentHex).ToArray();


            // Set variables
            HiddenJustAdded = false;
            BonePoreJustAdded = false;
            CustomEndTurn = false;

            // Clear variables
            HitDict.Clear();
            // HitDict and both effect maps are emptied before calculation, because they are filled
            // below and read later by CastFX and the hit callbacks.
            EffectsToEnemies.Clear();
            EffectsToSelf.Clear();
            // Movement effects run once from CastFX; all other effects are computed per occupied
            // hex.
            MovementEffects = CurrentActivePower.Effects.Where (x => x is TeleportEffect || x is LeapEffect || x is ChargeEffect || x is AfterBurnerEffect).ToArray ();
            var TargetEffectsForBeg = CurrentActivePower.Effects.Except (MovementEffects).ToArray ();
          
            // Execute calc
            foreach (HexTileHandler hex in CurrentActiveTargets)
            {
                CharMainHandle targetChar = hex.charInside;
                if (targetChar != null)
                {
                   CalculateEffectsForTarget(targetChar, TargetEffectsForBeg);
                }
            }


            // Teleport out
            EffectBase teleportEffect = MovementEffects.FirstOrDefault (x => (x.GetType () == typeof(TeleportEffect)));
            // Teleport becomes a self-effect, so it fires when the caster's own list is applied at
            // the main hit. The target effects have already been computed from the original
            // position by then.
            if (teleportEffect != null) {
                if (!EffectsToSelf.ContainsKey (this)) {
                    EffectsToSelf.Add (this, new List<EffectBase> ());
                }
                EffectsToSelf [this].Add (teleportEffect);
                MovementEffects = MovementEffects.Where (x => x != teleportEffect).ToArray ();
            }


            // A hit in this cast consumed the pending next-hit effects, so they are dropped now.
            if (EffectShouldBeRemoved) {
                EffectsToAddToNextHit = null;
                EffectShouldBeRemoved = false;
            }
            
            
            waitingCastFX = true;

			if (Stats.charClassNew == AnimatedClassType.Everking && TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility) {
				AnimationControl.DoPowerAnimation ("casting");
			} else {
				AnimationControl.DoPowerAnimation (CurrentActivePower.TriggerName);
			}
			
			// Fallback: CastFX runs after 3 s if nothing else calls it. CastFX cancels this
			// Invoke, and waitingCastFX blocks a repeat.
			Invoke("CastFX", 3); // Safety invoke
            SoundManager.PlayFX(CurrentActivePower.SoundAtCast, 1.0f, UnityEngine.Random.Range(0.9f, 1.1f));
			Singleton<MarkAnimationTrigger>.Instance.MarkCastFX (CurrentActivePower.Name);
            // Utility-phase casts notify TraitManager, with an extra call naming the ally for
            // ally-only powers.
            if (TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility)
            {
                TraitManager.CharUsedUtil(this);
                if (CurrentActivePower.Target == PowerTarget.TargetAlly)
                {
                    TraitManager.CharUsedUtilityTargetOnlyOnAlly(this, CurrentAttackTargetHex.charInside);
                }
            }

			SingletonWithFullInspector<AchievementManager>.Instance.PowerUsed (CurrentActivePower);

			if (PowerUseStarted != null) {
				PowerUseStarted ();
			}
        }
	}

    /// <summary>
    /// Rolls once per target per cast and caches the result in HitDict. Hit chance is 90 + 2 ×
    /// (attack − defence) against a roll of 1 to 100; e.g. attack 5 and defence 10 give 80, so
    /// rolls 1 to 80 hit. A hit takes its tier from GetCriticalModifier; a miss, or
    /// NextAttackOnThisMisses, stores 0.
    /// </summary>
    private int GetHitState(CharMainHandle targetChar)
    {
        int State = 0;

        if (!HitDict.ContainsKey(targetChar))
        {
            // The crit tier is rolled even when the attack then misses.
            int CritModifier = GetCriticalModifier();
            // Check if MISS
            int HitRoll = UnityEngine.Random.Range(1, 101);

            int AttackPower = ConditionManager.GetAttack(this);
            int Defence = ConditionManager.GetDefence(targetChar);

            int ChanceToHit = 90 + 2 * (AttackPower - Defence);

            if(SingletonWithFullInspector<GameSettings>.Instance.PrintBattleDebug){
                print("Attack Stat modified: " + AttackPower + " Defence: " + Defence + " Chance: " + ChanceToHit + " > HitRoll: " + HitRoll);
            }

            if ((HitRoll <= ChanceToHit) && !targetChar.SaveData.NextAttackOnThisMisses)
            {
                State = CritModifier;
            }
            HitDict.Add(targetChar, State);
        }
        else
        {
            State = HitDict[targetChar];
        }
        return State;
    }

	/// <summary>
	/// Unrolls the power's effects for one target into enemy and self lists. If any damage results,
	/// it adds weapon on-hit or on-miss effects and pending next-hit effects according to the
	/// shared roll. It then appends the lists to EffectsToEnemies and EffectsToSelf under this
	/// target's key.
	/// </summary>
	private void CalculateEffectsForTarget(CharMainHandle targetChar, EffectBase[] EnemyEffects)
	{
        if (targetChar == null)
        {
            Debug.LogError("CalculateEffectsForTarget was called on null character");
            return;
        }
        if (EnemyEffects == null)
        {
            Debug.LogError("CalculateEffectsForTarget was called with null EnemyEffects");
            return;
        }
        List<EffectBase> TempCalculatedEffectsAgainstEnemy = new List<EffectBase>();
        List<EffectBase> TempCalculatedEffectsAgainstSelf = new List<EffectBase>();

		foreach (EffectBase effect in EnemyEffects) {
			UnrollEffects (targetChar, effect, TempCalculatedEffectsAgainstEnemy, TempCalculatedEffectsAgainstSelf);
		}
		// Add Effects from weapon
		if (TempCalculatedEffectsAgainstEnemy.Any (x => (x.GetType () == typeof(DamageEffect)))) {

			int HitState = GetHitState (targetChar);
			// Check Weapon upgrades for hit effects
			// Check if damage is dealt
			if (CurrentWeapon != null) {
				// On-hit upgrades apply for normal hits as well as crits, since any state above 0
				// counts.
				foreach (WeaponUpgradeOption opt in CurrentWeapon.CurrentActiveUpgrades) {
					foreach (WeaponUpgradeType upgrade in opt.Upgrades) {
						// Crit Hit - Add effects
						if (HitState > 0) {
							if (upgrade is AddEffectsOnHit) {
								foreach (EffectBase eff in (upgrade as AddEffectsOnHit).Effects) {
									UnrollEffects (targetChar, eff, TempCalculatedEffectsAgainstEnemy, TempCalculatedEffectsAgainstSelf);
								}
							}
						} else if (HitState == 0) {
							if (upgrade is AddEffectsOnMiss) {
								foreach (EffectBase eff in (upgrade as AddEffectsOnMiss).Effects) {
									UnrollEffects (targetChar, eff, TempCalculatedEffectsAgainstEnemy, TempCalculatedEffectsAgainstSelf);
								}
							}
						}
					}
				}
			}

			// Pending next-hit effects attach to every successful damage roll in this cast. The
			// flag lets FinishPowerHelper drop them once the target loop is done.
			if (EffectsToAddToNextHit != null && HitState > 0) {
				foreach (EffectBase effect in EffectsToAddToNextHit) {
					UnrollEffects (targetChar, effect, TempCalculatedEffectsAgainstEnemy, TempCalculatedEffectsAgainstSelf);
				}
				EffectShouldBeRemoved = true;
			}
			// Forget next hit must miss
			targetChar.SaveData.NextAttackOnThisMisses = false;
		}
		// Return when effects did not have any matching skills
		if (TempCalculatedEffectsAgainstEnemy.Count != 0)
		{
			// The target turns to face the caster whenever anything applies to it.
			targetChar.CheckDirection(transform.position);
			if (EffectsToEnemies.ContainsKey(targetChar))
			{
				EffectsToEnemies[targetChar].AddRange(TempCalculatedEffectsAgainstEnemy);
			}
			else
			{
				EffectsToEnemies.Add(targetChar, TempCalculatedEffectsAgainstEnemy);
			}
		}

		if (TempCalculatedEffectsAgainstSelf.Count != 0)
		{
			// Self-effects are stored under the target's key, so they fire when that target's FX
			// hit arrives.
			if (EffectsToSelf.ContainsKey(targetChar))
			{
				EffectsToSelf[targetChar].AddRange(TempCalculatedEffectsAgainstSelf);
			}
			else
			{
				EffectsToSelf.Add(targetChar, TempCalculatedEffectsAgainstSelf);
			}
		}
	}
    

	/// <summary>
	/// Recursively expands one effect for one target into concrete effects. Non-self effects are
	/// filtered by side, chance effects are rolled, and conditional wrappers recurse into their
	/// children when their test passes. Leaf effects go to the self or target list by ToSelf.
	/// Branches compare exact types, so a subclass goes to the final else.
	/// </summary>
	public void UnrollEffects(CharMainHandle currentTarget, EffectBase effect, List<EffectBase> effToTarget, List<EffectBase> effToSelf)
	{
		Type type = effect.GetType();
		
        // Ally-only effects skip characters on other sides and enemy-only effects skip the
        // caster's side; ToSelf effects bypass this filter.
        if (!effect.ToSelf)
        {
            if (effect.Allience == PowerAllience.Ally && currentTarget.SaveData.CharSide != SaveData.CharSide)
			{
                return;
			}
            if (effect.Allience == PowerAllience.Enemy && currentTarget.SaveData.CharSide == SaveData.CharSide)
            {
                return;
            }
		}
			
		// The chance can be replaced by an upgrade option that matches the power's current misc
		// upgrade. After ConditionManager adjusts it, a roll of 1 to 100 must not exceed it; e.g.
		// at 30, rolls 1 to 30 pass.
		if (effect is EffectBaseWithCastChance)
		{
			EffectBaseWithCastChance e = (EffectBaseWithCastChance)effect;
			int CastChance = e.CastChance;
			if(e.UpgradeOptions != null) {
				foreach (var upgrade in e.UpgradeOptions) {
					if (upgrade.UpgradeNo == CurrentActivePower.currentMiscUpgrade) {
						CastChance = upgrade.NewPercentage;
						break;
					}
				}
			}

			int roll = UnityEngine.Random.Range(1, 101);

            int procRate = ConditionManager.GetProcRate(this, CastChance);

            if (SingletonWithFullInspector<GameSettings>.Instance.PrintBattleDebug && procRate != 100)
            {
                print("Proc rate check : Chance: " + CastChance + " > Roll: " + roll);
            }
            if (roll > procRate)
            {
                return;
            }
		}
		
		if (type == typeof(DamageEffect))
		{
            DamageEffect dmgEffect = (DamageEffect)effect;
            int HitState = GetHitState(currentTarget);

            // Hit effects expand on any hit and critical effects on tiers 3 to 5. The damage
            // effect itself is kept even on a miss, so ApplyEffectsToChar can show the miss.
            if (HitState > 0)
            {
				if (dmgEffect.HitEffects != null) {
					foreach(EffectBase eff in dmgEffect.HitEffects) {
						UnrollEffects (currentTarget, eff, effToTarget, effToSelf);
					}
				}
				if (HitState > 2) 
				{
					foreach (EffectBase eff in dmgEffect.CriticalEffects)
					{
						UnrollEffects (currentTarget, eff, effToTarget, effToSelf);
					}
				}
            }
			(effect.ToSelf ? effToSelf : effToTarget).Add(effect);
		}
		else if (type == typeof(IfConditionEffect))
		{
			IfConditionEffect castEffect = (IfConditionEffect)effect;
            if (currentTarget.ActiveConditons.Any(x => x.ConditionApplied.Type == castEffect.Prerequisite))
			{
				foreach (EffectBase eff in castEffect.Effects)
				{
					UnrollEffects (currentTarget, eff, effToTarget, effToSelf);
				}
			}
		} else if(type == typeof(IfRaceEffect)) {
			IfRaceEffect e = (IfRaceEffect)effect;
			if(currentTarget.Stats.race == e.RaceToHit) {
				foreach (EffectBase eff in e.Effects)
				{
					UnrollEffects (currentTarget, eff, effToTarget, effToSelf);
				}
			}
		} else if(type == typeof(IfHealthEffect)) {
			// Compares the target's health percentage with the threshold, inclusive both ways;
			// e.g. 30 of 120 is 25.0, which passes both Lower 25 and Higher 25.
			IfHealthEffect e = (IfHealthEffect)effect;

			int healthCheck = e.Percentage;
			if (e.UpgradeOptions != null) {
				foreach(var upgrade in e.UpgradeOptions) {
					if(upgrade.UpgradeNo == CurrentActivePower.currentMiscUpgrade) {
						healthCheck = upgrade.NewPercentage;
						break;
					}
				}
			}

			float currentPercentage = ((float)currentTarget.CurrentHealth) * 100 / currentTarget.MaxHealth;
			if((e.Type == IfHealthEffect.HealthIfType.Higher && currentPercentage >= healthCheck) ||
				(e.Type == IfHealthEffect.HealthIfType.Lower && currentPercentage <= healthCheck)){
				foreach (EffectBase eff in e.Effects)
				{
					UnrollEffects (currentTarget, eff, effToTarget, effToSelf);
				}
			}
		} else if(type == typeof(IfUpgradeEffect)) {
			var castEffect = (IfUpgradeEffect)effect;
			if (castEffect.UpgradeNo == CurrentActivePower.currentMiscUpgrade) {
				foreach (EffectBase eff in castEffect.Effects)
				{
					UnrollEffects (currentTarget, eff, effToTarget, effToSelf);
				}
			}
		} else {
            (effect.ToSelf ? effToSelf : effToTarget).Add(effect);
		}
	}

    /// <summary>
    /// Clears the cooldown slot charged by the last cast.
    /// </summary>
    public void ResetLastCoolDown()
    {
            SaveData.CoolDownDurations[CurrentActivePowerCoolDownIndex] = 0;
    }

	/// <summary>
	/// Release point of a cast: runs at most once per cast, plays the step sound, runs movement
	/// effects, then spawns each power FX by its target mode. If no effect-carrying FX started, an
	/// empty FX is spawned so the effects still apply and the phase still ends.
	/// </summary>
	public void CastFX()
	{
		if (!waitingCastFX)
			return;
		if (CurrentActivePower == null) {
			Debug.LogError("The CastFX was called with CurrentActivePower Null");
			return ;
		}
		CancelInvoke("CastFX");
		waitingCastFX = false;

		Singleton<MarkAnimationTrigger>.Instance.AddMark("Step");
        SoundManager.PlayFX(CurrentActivePower.SoundAtStep);

		PrimeHitDone = false;
	
		// An after-burner stops here; its per-hex action spawns the power FX along the path
		// instead.
		foreach (EffectBase ef in MovementEffects) {
			HandleEmptyHexEffect (CurrentAttackTargetHex, ef);
			if (ef.GetType () == typeof(AfterBurnerEffect)) {
				return; // Later
			}
		}

		for (int j = 0; j < CurrentActivePower.FxList.Count; j++)
		{
			Power.PowerFXHolder currentFX = CurrentActivePower.FxList[j];
			if (currentFX.Target == Power.PowerFXTarget.Center)
			{
				CreateFXAtTarget(currentFX, CurrentHex);
			}
			else if (currentFX.Target == Power.PowerFXTarget.Target)
			{
				CreateFXAtTarget(currentFX, CurrentAttackTargetHex);
			}
			else if(currentFX.Target == Power.PowerFXTarget.IfHit || currentFX.Target == Power.PowerFXTarget.IfMiss) {
				CharMainHandle HitTargetChar = CurrentAttackTargetHex.charInside;
				if (HitTargetChar != null && HitDict.ContainsKey (HitTargetChar)) {
					int state = HitDict [HitTargetChar];
					if (currentFX.Target == Power.PowerFXTarget.IfHit && state != 0 || currentFX.Target == Power.PowerFXTarget.IfMiss && state == 0) {
						CreateFXAtTarget (currentFX, CurrentAttackTargetHex);
					}
				}
			} else if (currentFX.Target == Power.PowerFXTarget.TargetAllHex) {
                // Only the first FX in this loop plays its sound at default volume; see
                // CreateFXAtTargetHelper.
                bool first = false;
				foreach (HexTileHandler hex in CurrentActiveTargets)
				{
					if (currentFX.ExcludeCenter && hex == CurrentAttackTargetHex) {
						continue;
					}
                        CreateFXAtTarget(currentFX, hex, 0, first);
                        first = true;
				}
            }
            else if (currentFX.Target == Power.PowerFXTarget.TargetAllHexesExpeding)
            {
                
                // For targeted powers, reorders targets from the centre outward: centre, ring 1,
                // ring 2, then any others, without duplicates. Later hit resolution also uses this
                // new order.
                if (CurrentActivePower.Target == PowerTarget.AnyHex || 
                    CurrentActivePower.Target == PowerTarget.EmptyHex ||
                    CurrentActivePower.Target == PowerTarget.TargetAll ||
                    CurrentActivePower.Target == PowerTarget.TargetAlly ||
                    CurrentActivePower.Target == PowerTarget.TargetEnemy)
                {
                    
                    var center = CurrentAttackTargetHex.HexCoordInside;
                    var enumerable = new HexCoord[] { center }.Concat(HexKit.Ring(center, 1, 0)).Concat(HexKit.Ring(center, 2, 0))
                                    .Select(x => CurrentActiveTargets.FirstOrDefault(y => y.HexCoordInside == x))
                                    .Where(x => x != null);

                    CurrentActiveTargets = enumerable.Union(CurrentActiveTargets).ToArray();
                }
				// Each hex is delayed by its position times DeleyPerExpendingHex; e.g. 0.1 gives
				// the third hex 0.2 s. Skipped centres keep their index, so the delays do not
				// shift.
				for (int z = 0; z < CurrentActiveTargets.Length; z++) {
					HexTileHandler hex = CurrentActiveTargets [z];
					if (currentFX.ExcludeCenter && hex == CurrentAttackTargetHex) {
						continue;
					}
					CreateFXAtTarget (currentFX, hex, z * currentFX.DeleyPerExpendingHex);
				}
            } else if (currentFX.Target == Power.PowerFXTarget.TargetAllEnemies) {
                bool first = false;
                foreach (HexTileHandler hex in CurrentActiveTargets)
                {
                    if (currentFX.ExcludeCenter && hex == CurrentAttackTargetHex)
                    {
                        continue;
                    }

                    if ((hex.charInside != null && hex.charInside.SaveData.CharSide != SaveData.CharSide))
                    {
                        CreateFXAtTarget(currentFX, hex, 0 , first);
                        first = true;
                    }
                }
            }
            else if (currentFX.Target == Power.PowerFXTarget.TargetAllAllies)
            {
                bool first = false;
                foreach (HexTileHandler hex in CurrentActiveTargets)
                {
                    if (currentFX.ExcludeCenter && hex == CurrentAttackTargetHex)
                    {
                        continue;
                    }

                    if ((hex.charInside != null && hex.charInside.SaveData.CharSide == SaveData.CharSide))
                    {
                        CreateFXAtTarget(currentFX, hex, 0 , first);
                        first = true;
                    }
                }
            } else if (currentFX.Target == Power.PowerFXTarget.Center) {
				currentFX.DoEffects = false;
				CreateFXAtTarget (currentFX, null);

			}
		}

		// CONSOLIDATECAST DAMAGE
		if (NumberOfEffectsOnFlyForCast == 0) {
			// The counter is raised synchronously in CreateFXAtTargetHelper before its first
			// yield, so zero here means no effect-carrying FX started.
			Power.PowerFXHolder EmptyFX = new Power.PowerFXHolder ();
			EmptyFX.FXPref = SingletonWithFullInspector<CharacterManager>.Instance.EmptyFXObject;
			EmptyFX.DoEffects = true;
			CreateFXAtTarget (EmptyFX, CurrentHex);
		}
	}


	/// <summary>
	/// Runs the FX as a coroutine, so its delay and sound timing do not block the cast.
	/// </summary>
	private void CreateFXAtTarget(Power.PowerFXHolder currentFX, HexTileHandler hex, float delay = 0 , bool skipSound = false)
	{
		StartCoroutine(CreateFXAtTargetHelper(currentFX, hex, delay, skipSound));
	}
					
	/// <summary>
	/// Spawns one power FX after its delay. Effect-carrying FX join both counters before waiting.
	/// The phase is captured now because the end count differs: attack-phase FX release it when the
	/// FX ends, other phases at the hit.
	/// </summary>
	private IEnumerator CreateFXAtTargetHelper(Power.PowerFXHolder currentFX, HexTileHandler hex, float delay, bool skipSound = false)
	{
		TurnManager.TurnPhases currentPhase = TurnManager.CurrentPhase;
		if (currentFX.DoEffects && currentFX.FXPref != null)
		{
			NumberOfEffectsOnFlyForCast++;
			EndCounterRegister();
		}
		yield return new WaitForSeconds(currentFX.DelayTime + delay);
		if (currentFX.SoundFX != null) {
			// With skipSound set, the sound still plays if the FX uses a non-default volume.
			if(currentFX.Volume != 1f || !skipSound) {
				SoundManager.PlayFX(currentFX.SoundFX, currentFX.Volume);
			}
		}
        // Sound-only entries stop here; they were not counted above, because counting requires a
        // prefab.
        if (currentFX.FXPref == null)
        {
            yield break;
        }

        PowerFXHandle FX;
        if(hex == null){
            FX = currentFX.FXPref.Spawn();
        }
        else
        {
		    FX = currentFX.FXPref.Spawn(hex.GetPosInCharWorld());
		}
        // Mirrors the FX for a reversed character: Do180 rotates it half a turn and flips z;
        // otherwise x is flipped unless DontReverse is set.
        if (SaveData.ReverseDirection)
        {
            if (currentFX.Do180)
            {
                FX.transform.rotation = Quaternion.Euler(0, 180, 0);

                Vector3 currentScale = FX.transform.localScale;
                currentScale.z *= -1;
                FX.transform.localScale = currentScale;
            }
            else if (currentFX.DontReverse == false)
            {
                Vector3 currentScale = FX.transform.localScale;
                currentScale.x *= -1;
                FX.transform.localScale = currentScale;
            }
        }

		if (currentFX.DoEffects)
		{
			FX.CastSpell(() =>
			{
				// The first hit of the cast triggers the caster's damage animation and, for
				// EnemyShouldBackUp powers, every target's flinch.
				if (!PrimeHitDone) {
					AnimationControl.PowerDamageTrigger ();
                    if (CurrentActivePower == null) { return; }
					Singleton<MarkAnimationTrigger>.Instance.MarkHitFX (CurrentActivePower.Name);
					// Throw people for knock back/Draw effects
					if (CurrentActivePower.EnemyShouldBackUp) {
						foreach (var target in CurrentActiveTargets) {
							if (target.charInside != null) {
								target.charInside.AnimationControl.TakeDamageTrigger ();
							}
						}
					}

					PrimeHitDone = true;
				}

				// The last pending hit is the main hit: it applies the caster's own list and every
				// target's. Earlier hits apply only to the character on their own hex.
				NumberOfEffectsOnFlyForCast--;
				if (NumberOfEffectsOnFlyForCast == 0)
				{
					// Main hit
					HandleFxHitToChar(this);
					foreach (HexTileHandler h in CurrentActiveTargets)
					{
						if (h.charInside != null)
						{
							HandleFxHitToChar(h.charInside);
						}
					}
				} else {
					if (hex.charInside != null) {
						HandleFxHitToChar (hex.charInside);
					}
				}

				if (currentPhase != TurnManager.TurnPhases.Attack)
				{
					EndCounterDone();
				}
			},
				() =>
			{
				if (currentPhase == TurnManager.TurnPhases.Attack)
				{
					EndCounterDone();
				}
				FX.Recycle();

				Singleton<MarkAnimationTrigger>.Instance.ClearMark ();
			});
		}
		else
		{
			FX.SetEndCallback(() =>
			{
				FX.Recycle();
			});
		}
	}

    /// <summary>
    /// Display-only FX parented to a transform. It is not counted, so it never delays the end of
    /// the phase.
    /// </summary>
    private void CreateShowFXAtTransform(Power.PowerFXHolder currentFX, Transform target)
    {
        StartCoroutine(CreateShowFXAtTransformHelper(currentFX, target));
    }

    private IEnumerator CreateShowFXAtTransformHelper(Power.PowerFXHolder currentFX, Transform target)
    {
        yield return new WaitForSeconds(currentFX.DelayTime);
        if (currentFX.SoundFX != null)
        {
            SoundManager.PlayFX(currentFX.SoundFX, currentFX.Volume);
        }

        // Falls back to DummyFXObject when the entry has no prefab.
        var FX = (currentFX.FXPref ?? SingletonWithFullInspector<CharacterManager>.Instance.DummyFXObject).Spawn();
        FX.transform.SetParent(target, false);
        if (SaveData.ReverseDirection)
        {
            if (currentFX.Do180)
            {
                FX.transform.rotation = Quaternion.Euler(0, 180, 0);

                Vector3 currentScale = FX.transform.localScale;
                currentScale.z *= -1;
                FX.transform.localScale = currentScale;
            }
            else if (currentFX.DontReverse == false)
            {
                Vector3 currentScale = FX.transform.localScale;
                currentScale.x *= -1;
                FX.transform.localScale = currentScale;
            }
        }
        FX.SetEndCallback(() =>
                          {
                              FX.Recycle();
                          });
    }

    
	private void EndCounterRegister()
	{
		NumberOfEffectsOnFly++;
	}

	/// <summary>
	/// Runs when the last FX of the cast finishes. It drops Hidden unless Hidden was just applied
	/// or the power targeted the own hex as self, all or ally. It charges BonePore unless just
	/// applied, ends the phase unless CustomEndTurn is set, and reports the skill with the first
	/// target's occupant, which may be null.
	/// </summary>
	private void EndCounterDone()
	{
		NumberOfEffectsOnFly--;
		if (NumberOfEffectsOnFly == 0)
		{
			if (!HiddenJustAdded && CurrentActivePower != null)
			{
				if (CurrentAttackTargetHex == CurrentHex && (
                            CurrentActivePower.Target == PowerTarget.self || 
                            CurrentActivePower.Target == PowerTarget.TargetAll || 
                            CurrentActivePower.Target == PowerTarget.TargetAlly)) { }
				else
				{
					var HiddenCondition = ConditionManager.GetActiveCondition(this, ConditionType.Hidden);
					if (HiddenCondition != null)
					{
						HiddenCondition.Remove();
					}
				}
			}
			if (!BonePoreJustAdded)
			{
				TakeDamage (ConditionManager.GetTotalModifier (this, ConditionType.BonePore), ConditionToShow: ConditionType.BonePore);
			}
			if (!CustomEndTurn) {
				Singleton<TurnManager>.Instance.EndPhase (this);
			}
			if (AnimationControl != null) {
				AnimationControl.PowerDoneTrigger();
			}

            var hex = CurrentActiveTargets.FirstOrDefault();
            if (hex != null)
            {
                TraitManager.UseSkill(this, hex.charInside);
            }
            else
            {
                TraitManager.UseSkill(this, null);
            }

		}
        

	}

	/// <summary>
	/// Takes the lists stored for chr through PopOrDefault and applies them. outofTurn marks
	/// after-move effects, which may not claim the phase end.
	/// </summary>
	private void HandleFxHitToChar(CharMainHandle chr, bool outofTurn = false)
	{
        List<EffectBase> EffecstToTarget = EffectsToEnemies.PopOrDefault(chr);
        List<EffectBase> EffectsToSelfList = EffectsToSelf.PopOrDefault(chr);

        // Best case out of actual attack method
        // Apply Effects & add to Cooldown Dic
        if (EffecstToTarget != null)
        {
            ApplyEffectsToChar(chr, EffecstToTarget, outofTurn);
		}
        // SOULHACK , normal case in attack method , apply all effects here
        if (EffectsToSelfList != null)
        {
            // Self-effects count as a normal hit when the caster has no roll of its own.
            if(!HitDict.ContainsKey(this))
            {
                HitDict.Add(this, 2);
            }
            ApplyEffectsToChar(this, EffectsToSelfList, outofTurn);
        }
	}
    /// <summary>
    /// Applies effects grouped by exact type, so amounts of one type add up: damage effects of 4
    /// and 6 deal 10 once, with one crit scaling. An exception is logged and the remaining groups
    /// are skipped.
    /// </summary>
    private void ApplyEffectsToChar(CharMainHandle masterTarget, List<EffectBase> effects, bool outofTurn = false)
    {
        try
        {
            var result = effects.GroupBy(x => x.GetType());
            foreach (IGrouping<Type, EffectBase> item in result)
            {
                Type type = item.Key;
				SingletonWithFullInspector<AchievementManager>.Instance.EffectUsedCount(type);

                if (type == typeof(HealEffect))
                {
                    int count = item.Sum(x => ((HealEffect)x).Amonth);
                    masterTarget.HealDamage(count);

					TraitManager.Heal(this, masterTarget);
                }
                else if (type == typeof(DamageEffect))
                {
                    int HitState = 0;
                    HitDict.TryGetValue(masterTarget, out HitState);
                    // Damage to the caster always counts as a normal hit.
                    if (masterTarget == this)
                    {
                        HitState = 2;
                    }

					SingletonWithFullInspector<AchievementManager>.Instance.AddHitState(masterTarget, HitState);

                    if (HitState > 0)
                    {
                        int count = item.Sum(x => ((DamageEffect)x).Amonth);
                        DealDamage(masterTarget, count, HitState);

                        // A killed target clears CustomEndTurn, so EndCounterDone ends the phase
                        // itself.
                        if (masterTarget.CurrentHealth <= 0)
                        {
                            CustomEndTurn = false;
                        }

                        if (masterTarget != this)
                        {
                            TraitManager.Hit(this, masterTarget);
							// Traits treat a range of 1 or less as melee.
							if (CurrentActivePower.ModifiedRange <= 1) {
								TraitManager.GettingHitMelee(masterTarget, this);
							} else {
								TraitManager.GettingHitRanged(masterTarget, this);
							}
      
                            if (HitState > 2)
                            {
                                TraitManager.CriticalHit(this, masterTarget);
                            }
                        }
                    }
                    else
                    {
                        Singleton<HistoryHandle>.Instance.AddCombatLog("-[FF1930]Missed " + masterTarget.name + "[-]", true);
                        // Popups queue: the miss waits until the character's last popup is done,
                        // then reserves FlyAnimation seconds.
                        Singleton<BattleUIManager>.Instance.ShowMiss(masterTarget.transform.position, Mathf.Max(0, masterTarget.flyOkTime - Time.time));
						masterTarget.flyOkTime = Time.time + FlyAnimation;
                        masterTarget.AnimationControl.DodgeTrigger();
                        TraitManager.Miss(this, masterTarget);
						TraitManager.GettingMissed(masterTarget, this);
                    }
                }
                else if (type == typeof(ApplyEffect))
                {
                    foreach (EffectBase eff in item)
                    {
                        ApplyEffect castEffect = (ApplyEffect)eff;
                        // Each stack applies the condition once; TraitManager is told once per
                        // effect.
                        for (int j = 0; j < castEffect.StackCount; j++)
                        {
                            ConditionManager.ApplyCondition(masterTarget, castEffect.ConditionType);
                            if (castEffect.ConditionType == ConditionType.BonePore)
                            {
                                BonePoreJustAdded = true;
                            }
                            if (castEffect.ConditionType == ConditionType.Hidden)
                            {
                                HiddenJustAdded = true;
                            }
                        }
                        TraitManager.CharApplyCondition(this, masterTarget, castEffect.ConditionType);
                    }
                }
                else if (type == typeof(RemoveEffect))
                {
                    foreach (EffectBase eff in item)
                    {
                        RemoveEffect castEffect = (RemoveEffect)eff;
                        ConditionManager.RemoveCondition (masterTarget, castEffect.ConditionType);
                        TraitManager.CharOnConditionRemovedFromYou(masterTarget, this, castEffect.ConditionType);
                    }
                }
                else if (type == typeof(RemoveRandomEffect))
                {
                    foreach (EffectBase eff in item)
                    {
                        RemoveRandomEffect castEffect = (RemoveRandomEffect)eff;

                        // Removes up to Amonth non-combo conditions of the chosen buff or debuff
                        // kind, newest first, stopping early when none remain.
                        for (int i = 0; i < castEffect.Amonth; i++)
                        {
                            var enumerable2 = masterTarget.ActiveConditons.Where(x => x.ConditionApplied.IsBuff == castEffect.IsBuff);
                            enumerable2 = enumerable2.Where(x => x.ConditionApplied.IsCombo == false);

                            var selected = enumerable2.LastOrDefault();
                            if (selected == null) { break; }

                            ConditionManager.RemoveCondition(masterTarget, selected.ConditionApplied.Type);
                            TraitManager.CharOnConditionRemovedFromYou(masterTarget, this, selected.ConditionApplied.Type);
                        }
                    }
                }
                else if (type == typeof(TransferRandomEffect))
                {
                    foreach (EffectBase eff in item)
                    {
                        TransferRandomEffect castEffect = (TransferRandomEffect)eff;
                        CharMainHandle from = castEffect.TransferToMe ? masterTarget : this;
                        CharMainHandle to = castEffect.TransferToMe ? this : masterTarget;

                        // Each pass moves every instance of the newest matching type. If the
                        // receiver cannot take it, it is removed from the source and not added
                        // anywhere.
                        for (int i = 0; i < castEffect.Amonth; i++)
                        {
                            var enumerable2 = from.ActiveConditons.Where(x => x.ConditionApplied.IsBuff == castEffect.IsBuff);
                            enumerable2 = enumerable2.Where(x => x.ConditionApplied.IsCombo == false);
                            var selected = enumerable2.LastOrDefault();

                            if (selected == null) { break; }
                            var enumerable = enumerable2.Where(x => x.ConditionApplied.Type == selected.ConditionApplied.Type).ToArray();
                            foreach (var def in enumerable)
                            {
                                def.Target = to;
                                from.ActiveConditons.Remove(def);
                                bool Cancelled = ConditionManager.ConditionCannotBeApplied (to, def.ConditionApplied.Type);
                                if (!Cancelled)
                                {
                                    to.ActiveConditons.Add(def);
                                }

								Singleton<HistoryHandle>.Instance.AddCombatLog (string.Format ("-Transfering {0} from {1} to {2}", Enum<ConditionType>.ToString (def.ConditionApplied.Type), @from.name, to.name), true);
                                // Handle UI stuff
                                if (from.ConditionRemoved != null)
                                {
                                    from.ConditionRemoved (def);
                                }
                                if (!Cancelled && to.ConditionAdded != null) {
                                    to.ConditionAdded (def);
                                }
                            }
                        }
                    }
                }
                else if (type == typeof(PushEffect))
                {
                    // Pushing oneself is ignored. Only the first PushEffect in the group is used.
                    if (masterTarget == this)
                    {
                        continue;
                    }

                    Singleton<HistoryHandle>.Instance.AddCombatLog ("-" + masterTarget.name + " gets pushed", true);
                    PushEffect castEffect = (PushEffect)item.First();
                    int direction = masterTarget.CurrentHex.GetRemoteDirection(CurrentHex);

                    // The first push or pull of a normal cast claims the phase end through
                    // CustomEndTurn and calls EndPhase after its move and after-move effects.
                    // Later or out-of-turn ones do not.
                    bool endTurnMutex = false;
					if (CustomEndTurn == false && outofTurn == false) {
						endTurnMutex = true;
						CustomEndTurn = true;
					}

					PullPush(masterTarget, direction, castEffect.Amonth, 1, 
					         () => 
					         {
					             SingletonWithFullInspector<AchievementManager>.Instance.CharPushed(masterTarget);
					             ApplyOutOfOrderEffectsToChar(masterTarget, castEffect.AfterMoveEffects);
					             if (endTurnMutex)
					             {
					                 Singleton<TurnManager>.Instance.EndPhase(this);
					                 print("push end turn was called. " + TurnManager.CurrentPhase);
					             }
					         });
                }
                else if (type == typeof(PullEffect))
                {
                    var castEffect = (PullEffect)item.First();
					// Pulling oneself only applies the after-move effects.
					if (masterTarget == this) {
						ApplyOutOfOrderEffectsToChar(masterTarget, castEffect.AfterMoveEffects);
						continue;
					}
                    Singleton<HistoryHandle>.Instance.AddCombatLog ("-" + masterTarget.name + " gets pulled", true);
                    int direction = CurrentHex.GetRemoteDirection(masterTarget.CurrentHex);

                    bool endTurnMutex = false;
					if (CustomEndTurn == false && outofTurn == false)
					{
						endTurnMutex = true;
						CustomEndTurn = true;
					}

                    PullPush(masterTarget, direction, castEffect.Amonth, 2 ,
                       () =>
					   {
					       SingletonWithFullInspector<AchievementManager>.Instance.CharPulled(masterTarget);
                           ApplyOutOfOrderEffectsToChar(masterTarget, castEffect.AfterMoveEffects);
                           if (endTurnMutex)
					       {
                               Singleton<TurnManager>.Instance.EndPhase(this);
					       }
					   });
                }
                else if (type == typeof(SwapEffect))
                {
                    SwapEffect castEffect = (SwapEffect)item.First();

					Singleton<HistoryHandle>.Instance.AddCombatLog ("-" + name + " swaps place with " + masterTarget.name, true);
					
					// Swaps instantly: positions, hex references, occupancy and saved hex indexes
					// are exchanged with no animation.
					Vector3 helperV = transform.position;
					transform.position = masterTarget.transform.position;
					masterTarget.transform.position = helperV;
					
					HexTileHandler helperHex = CurrentHex;
					CurrentHex = masterTarget.CurrentHex;
					masterTarget.CurrentHex = helperHex;
					
					CurrentHex.charInside = this;
					masterTarget.CurrentHex.charInside = masterTarget;
					SaveData.CurrentHex = CurrentHex.Index;
					masterTarget.SaveData.CurrentHex = masterTarget.CurrentHex.Index;
					ApplyOutOfOrderEffectsToChar(masterTarget, castEffect.AfterMoveEffects);
                }
                else if (type == typeof(TeleportEffect))
                {
                    // Moves the caster to the target hex, then applies the after-move effects over
                    // all current targets.
                    TeleportEffect castEffect = (TeleportEffect)item.First ();

                    TeleportToHex (CurrentAttackTargetHex);
                    ApplyOutOfOrderEffectsToList (CurrentActiveTargets, castEffect.AfterMoveEffects);

                }
            }
        }
        catch(Exception e){
            Debug.LogError("ApplyEffectsToChar has " + e);
        }
    }

    /// <summary>
    /// Effects marked ToSelf go once to the caster; the others go to each occupant of the given
    /// hexes.
    /// </summary>
    void ApplyOutOfOrderEffectsToList(HexTileHandler[] CurrentActiveTargets, EffectBase[] effects)
    {
        var toSelf = effects.Where (x => x.ToSelf).ToArray ();
        var toOther = effects.Where (x => !x.ToSelf).ToArray ();
        if (toSelf.Length != 0) {
            ApplyOutOfOrderEffectsToChar (this, toSelf);
        }

        if (toOther.Length != 0) {
            foreach (var hex in CurrentActiveTargets) {
                if (hex.charInside != null) {
                    ApplyOutOfOrderEffectsToChar (hex.charInside, toOther);
                }
            }
        }
    }

    /// <summary>
    /// Computes and applies effects at once, outside the cast's FX flow. GetHitState reuses the
    /// target's roll from HitDict if the cast already rolled it.
    /// </summary>
    public void ApplyOutOfOrderEffectsToChar(CharMainHandle chr, EffectBase[] effects)
    {
        try
        {
            CalculateEffectsForTarget(chr, effects);
            HandleFxHitToChar(chr, true);
        }
        catch (Exception e)
        {
            Debug.LogError("ApplyOutOfOrderEffectsToChar has " + e);
        }
    }

	/// <summary>
	/// Returns the hit tier: 2 normal, 3 critical, 4 deadly, 5 killing. Bands stack down from the
	/// top of a 0 to 100 roll. With crit rate 20 they are 1, 3 and 6 wide: above 99 gives 5, above
	/// 96 gives 4, above 90 gives 3. During onboarding a non-player turn gets tier 2.
	/// </summary>
	private int GetCriticalModifier()
	{

        if (TurnManager.CurrentPlayer.SaveData.CharSide != CharacterSide.Player && SaveGameManager.IsOnBoardingGame())
        {
            return 2;
        }
        float rand = UnityEngine.Random.Range(0f, 100f);
        int critRat = ConditionManager.GetCritRate(this);

        if (SingletonWithFullInspector<GameSettings>.Instance.PrintBattleDebug)
        {
            print("CritCheck: CritRate: " + critRat + " < Roll: " + rand);
        }
        float RangeFromCritRate = ((critRat / _balancePoint) * _killingPoint);
        if (rand > 100 - RangeFromCritRate)
        {
            return 5;
        }

        RangeFromCritRate += ((critRat / _balancePoint) * _deadlyPoint);
        if (rand > 100 - RangeFromCritRate)
        {
            return 4;
        }

        RangeFromCritRate += ((critRat / _balancePoint) * _criticalPoint);
        if (rand > 100 - RangeFromCritRate)
        {
            return 3;
        }
        return 2;
	}

	/// <summary>
	/// Runs one movement effect toward targetHex. Leap and charge move the caster and then apply
	/// after-move effects; the after-burner walks the path hex by hex and ends the phase itself.
	/// </summary>
	private void HandleEmptyHexEffect(HexTileHandler targetHex, EffectBase effect)
	{
		Type type = effect.GetType();
        SingletonWithFullInspector<AchievementManager>.Instance.EffectUsedCount(type);
		if (type == typeof(LeapEffect))
		{
			// A leap moves straight in one segment with the fixed LeapDuration.
			MoveToHex(CurrentAttackTargetHex, 
				() => 
				{
					LeapEffect castEffect = (LeapEffect)effect;
				ApplyOutOfOrderEffectsToList (CurrentActiveTargets, castEffect.AfterMoveEffects);
					AnimationControl.AttachedAnimator.SetBool ("stop", false);
				}, 1, 3, 1f);
		}
		else if (type == typeof(ChargeEffect))
		{
			ChargeEffect castEffect = (ChargeEffect)effect;
			// Charges along a line of up to ChargeSpeed hexes, stopping before the first occupant.
			// E.g. empty, empty, enemy gives closest = the second hex, weight 2, and HitTarget =
			// the enemy. If the first hex is occupied, nothing moves.
			int direction = targetHex.GetRemoteDirection(CurrentHex);

			List<HexTileHandler> hexList = targetHex.GetPieceUpList(direction, castEffect.ChargeSpeed);
			HexTileHandler closest = null;
			CharMainHandle HitTarget = null;
			int weight = 0;
			for (int i = 0; i < (hexList.Count); i++)
			{
				HexTileHandler hex = hexList[i];
				if (hex.charInside == null)
				{
					weight = i + 1;
					closest = hex;
				}
				else
				{
					HitTarget = hex.charInside;
					break;
				}
			}

			if (closest != null)
			{
				MoveToHex(closest,
					() =>
					{
						if (HitTarget != null)
						{
							ApplyOutOfOrderEffectsToChar(HitTarget, castEffect.AfterMoveEffects);
							if (castEffect.FxOnPersonAfterCharge != null)
							{
								foreach (Power.PowerFXHolder item in castEffect.FxOnPersonAfterCharge)
								{
									CreateShowFXAtTransform(item, transform);
								}
							}
							if (castEffect.FxOnTargetAfterCharge != null)
							{
								foreach (Power.PowerFXHolder item in castEffect.FxOnTargetAfterCharge)
								{
									CreateShowFXAtTransform(item, HitTarget.transform);
								}
							}
						}
					}, weight, 0, 0.5f);
			}
		}
        else if (type == typeof(AfterBurnerEffect))
        {
			// PerHexAction is set before MoveToHex, so MoveToHex collects the path hexes for it.
			CustomEndTurn = true;			// No end for you
            AfterBurner = (AfterBurnerEffect)effect;
            PerHexAction = AfterBurnerPerHexEffect;
            DoActionForLastHex = AfterBurner.UseTheEffectForLastHex;

            MoveToHex(targetHex,
                () =>
				{						
					Singleton<TurnManager>.Instance.EndPhase(this);
                },
                -1, 0, 1f);

        }
	}

    /// <summary>
    /// At each path hex, applies the after-move effects to everyone within AfterBurnRadious and
    /// replays the power's step sound and FX there.
    /// </summary>
    private void AfterBurnerPerHexEffect(HexTileHandler hex)
    {
		ApplyOutOfOrderEffectsToList (hex.GetPowerRadiousHexes (AfterBurner.AfterBurnRadious, hex).ToArray (), AfterBurner.AfterMoveEffects);
		Singleton<MarkAnimationTrigger>.Instance.AddMark("Step");
        SoundManager.PlayFX(CurrentActivePower.SoundAtStep);
        foreach (var fx in CurrentActivePower.FxList)
        {
            CreateFXAtTarget(fx, hex);
        }
    }


	/// <summary>
	/// Moves the target up to amonth hexes along direction, stopping before the first occupied hex;
	/// list index 0 is not examined. E.g. amonth 2 with hex 2 occupied moves one hex. With no free
	/// hex the callback runs at once.
	/// </summary>
	private void PullPush(CharMainHandle masterTarget, int direction, int amonth, int animationMode = 1,  System.Action callback = null)
	{
        List<HexTileHandler> hexList = masterTarget.CurrentHex.GetPieceUpList(direction, amonth + 1);

		HexTileHandler closest = null;
		int weight = 0;
		for (int i = 1; i < (hexList.Count); i++)
		{
			HexTileHandler hex = hexList[i];
			if (hex.charInside == null)
			{
				weight = i;
				closest = hex;
			}
			else
			{
				break;
			}
		}

		if (closest != null)
		{
			masterTarget.MoveToHex(closest, callback, weight, animationMode, 0.75f);
		}
		else
		{
			callback();
		}
        TraitManager.UsingPushPull(this, masterTarget);
	}

    /// <summary>
    /// Resolves an outgoing hit. It breaks a charm this character cast on the target, then scales
    /// crits: tier 3 ×1.5, 4 ×2, 5 ×2.5, each times the product of crit-multiplier upgrades; tier 5
    /// scales only for non-AI attackers. E.g. 10 damage at tier 4 with a 1.2 multiplier gives 24.
    /// Condition modifiers, retaliation, armor piercing, the target's damage and lifesteal follow.
    /// </summary>
    public void DealDamage(CharMainHandle target, int Damage, int Critical = 2)
    {
		// hax
		var charm = ConditionManager.GetActiveCondition (target, ConditionType.Charm);
		if (charm != null && charm.Caster == this) {
			charm.Remove ();
		}

		float critMul = 1f;
		foreach (CritMultiplierIncrease critIncrease in GetActiveUpgrade<CritMultiplierIncrease>()) {
			critMul *= critIncrease.CritMultiplier;
		}
        if (Critical == 3)
        {
            iTween.ShakePosition(CameraHandles.BackCamera.transform.parent.gameObject, Vector3.one * 0.3f / 2, 0.5f);
            Damage = (int)(Damage * 1.5f * critMul);
        }
        else if (Critical == 4)
        {
            iTween.ShakePosition(CameraHandles.BackCamera.transform.parent.gameObject, Vector3.one * 0.3f, 0.5f);
            Damage = (int)(Damage * 2f * critMul);
            Singleton<BattleUIManager>.Instance.DoCritticalSplash();
        }
        else if (Critical == 5 && !hasAI)
        {
            iTween.ShakePosition(CameraHandles.BackCamera.transform.parent.gameObject, Vector3.one * 0.3f * 1.5f, 0.5f);
            Damage = (int)(Damage * 2.5f * critMul);
            Singleton<BattleUIManager>.Instance.DoCritticalSplash();
        }
        Damage = ConditionManager.GetDamageDealth(this, Damage);

        // Retaliate when damage is not 0
        int RetaliateDmg = ConditionManager.GetRetaliationDamage(target, Damage);
        // Retaliation hits the attacker before the target takes its damage, and is computed from
        // the already modified damage.
        TakeDamage(RetaliateDmg, ConditionToShow: ConditionType.Retaliation);
  
        

        bool armorPiercing = false;
        if (CurrentWeapon != null)
        {
            var enumerable = CurrentWeapon.CurrentActiveUpgrades.SelectMany(x => x.Upgrades);
            // Only the first ArmorPiercing upgrade counts; a roll of 1 to 100 at or under its
            // chance pierces.
            if(enumerable.FirstOrDefault(x => x is ArmorPiercing) is ArmorPiercing)
            {
                var armorPiercingObj = CurrentWeapon.CurrentActiveUpgrades.SelectMany(x => x.Upgrades).FirstOrDefault(x => x is ArmorPiercing);
                int roll = UnityEngine.Random.Range(1, 101);
                int Chance = ((ArmorPiercing)armorPiercingObj).chance;

                if (SingletonWithFullInspector<GameSettings>.Instance.PrintBattleDebug)
                {
                    print("Armor piercing check: Chance: " + Chance + " > Dice: " + roll);
                }
                if (roll <= Chance)
                {
                    armorPiercing = true;
                }

            }
        }

        // On difficulty 0 enemy damage drops by one, but never below 1.
        if (SaveGameManager.GetDifficulty() == 0 && SaveData.CharSide == CharacterSide.Enemy)
        {
            Damage = Mathf.Max(1, Damage - 1);
        }
        target.TakeDamage(Damage, Critical, armorPiercing, ConditionType.Absorb);
        int lifeSteal = ConditionManager.GetLifeSteal(this, Damage);
        if (lifeSteal != 0)
        {
            HealDamage(lifeSteal);
        }

		// FX splash for blood berserk
		if (CurrentActivePower != null && CurrentActivePower.BloodSplash) {
			// Blood particles scale with damage: three per point.
			foreach (var item in target.BloodEffect) {
				item.Emit (Damage * 3);
			}
		}
    }

    /// <summary>
    /// Applies incoming damage after ConditionManager's reduction; input of zero or less, or a dead
    /// character, is ignored. It shows a popup (custom text when reduced to 0) and handles duels,
    /// revival protection and death. Only then does it store the new health.
    /// </summary>
    public void TakeDamage(int Damage, int Critical = 1, bool ArmorPiercing = false, ConditionType ConditionToShow = ConditionType.Absorb)
    {
        if (Damage <= 0 || CurrentHealth <= 0)
        {
            return;
        }
        // Real Damage calculation

		string tmpdmg = "0";
        Damage = ConditionManager.GetDamageTaken(this, Damage, out tmpdmg, ArmorPiercing);

        
        int Temp_CurHealth = CurrentHealth - Damage;
        
        // Iniat Damage Display
        AnimationControl.TakeDamageTrigger();
        Singleton<HistoryHandle>.Instance.AddCombatLog("-[FF1930]" + name + " takes " + Damage + " damage[-]", true);
		// During a per-hex walk the popup queue is pulled back one slot, so repeated hits show
		// sooner.
		if (PerHexAction != null) {
			flyOkTime -= FlyAnimation;
		}
        if (Damage == 0)
        {
			Singleton<BattleUIManager>.Instance.ShowCustomDamageText(transform.position, tmpdmg , Mathf.Max(0, flyOkTime - Time.time));
        }else if (ConditionToShow != ConditionType.Absorb) {
            Singleton<BattleUIManager>.Instance.ShowConditionDamage(transform.position, Damage, ConditionToShow, Mathf.Max(0, flyOkTime - Time.time));
        } else
        {
            Singleton<BattleUIManager>.Instance.ShowDamage(transform.position, Damage, Critical, Mathf.Max(0, flyOkTime - Time.time));
        }
		flyOkTime = Time.time + FlyAnimation;
		
		// In a duel, the losing side's health is clamped at 1 and the battle finishes; DuelWasWon
		// is true when an enemy was brought down.
		if (SaveGameManager.Data.ThisFightIsDuel) {
			if (SaveData.CharSide == CharacterSide.Enemy || SaveGameManager.Data.DuelIsFriendly) {
				if (Temp_CurHealth <= 1) {
					Temp_CurHealth = 1;
					SaveGameManager.Data.DuelWasWon = SaveData.CharSide == CharacterSide.Enemy;
					Singleton<EncounterManager>.Instance.FinishBattle ();
				}
			}
		}

        if (Temp_CurHealth <= 0)
        {
            Temp_CurHealth = 0;
			// Protection revives instead of killing: conditions are cleared and health is healed
			// toward one third of max, starting from the pre-damage value. E.g. max 30 with 5 left
			// heals by 5 to 10 before modifiers. Health is never set to 0 on this path.
			if (SingletonWithFullInspector<PartyManager>.Instance.HasProtection.ContainsKey(this)) {
				Singleton<HistoryHandle>.Instance.AddCombatLog("[00BEFF]" + name + " has been protected by angels![-]", true);
				var fx = SingletonWithFullInspector<CharacterManager>.Instance.ResurectionAnkhPref.Spawn();
				if(ProfileHandle != null){
					ProfileHandle.ShowWings(false);
				}
				fx.SetParent(this.transform, false);
				foreach(var cond in this.ActiveConditons.ToArray()) {
					cond.Remove();
				}
				HealDamage(this.MaxHealth / 3 - this.CurrentHealth);
				SingletonWithFullInspector<PartyManager>.Instance.HasProtection.Remove(this);
				SaveGameManager.SaveTeam();
				return;
			}

			// When an Everking dies, every other enemy-side character loses its conditions and
			// takes its full health as damage.
			if (Stats.charClassNew == AnimatedClassType.Everking) {
				var allies = Singleton<TurnManager>.Instance.AllCharacters
					.Where(x => x.SaveData.CharSide == CharacterSide.Enemy).ToArray();
				foreach (var target in allies) {
					if (target != this) {
						target.ActiveConditons.Clear ();
						target.TakeDamage (target.CurrentHealth, 1, false);
					}
				}
			}
			SingletonWithFullInspector<CharacterManager>.Instance.ShowDieFX(transform.position);
			ClearRewindFX ();
			Singleton<HistoryHandle>.Instance.AddCombatLog("[FFBE0A]" + name + " is resting in pieces![-]", true);
			if (SaveData.CharSide == CharacterSide.Player) {
				if (ConditionToShow == ConditionType.Retaliation || ConditionToShow == ConditionType.BonePore) {
					Singleton<SteamAchievementsHandle>.Instance.SendAchivementUnlock("diewithreturn");
				}
			}
            CurrentHex.charInside = null;
            Singleton<TurnManager>.Instance.RemoveDeadCharacterFromTurnOrder(this);
		}
        else
        {
            // Short flash
            ChageWholeColorTo(Color.red);
            // The red flash is undone after 0.5 s via Invoke by method name.
            Invoke("ResetWholeColor", 0.5f);
        }
        CurrentHealth = Temp_CurHealth;
    }

    private void ChageWholeColorTo(Color color)
    {
        foreach (var sprite in allSprites)
		{
            if(sprite != null)
            {
			sprite.color = color;
        }
    }
	}

    private void ResetWholeColor()
	{
        ChageWholeColorTo(Color.white);
		
    }
    
    /// <summary>
    /// A new condition goes right after the first existing one of its type, keeping same types next
    /// to each other. Hidden on an enemy makes it invisible instead of spawning the stay FX.
    /// </summary>
    public void ApplyCondition (ConditionCoolDownPair cond)
    {
        int index = ActiveConditons.FindIndex(x => x.ConditionApplied.Type == cond.ConditionApplied.Type);
        if (index == -1)
        {
            ActiveConditons.Add(cond);
        }
        else
        {
            ActiveConditons.Insert(index + 1, cond);
        }

        if (cond.ConditionApplied.Type == ConditionType.Hidden && SaveData.CharSide == CharacterSide.Enemy) {
            GoInvisible(true);
        }
		else if (cond.ConditionApplied.FXForConditionStay != null)
        {
            cond.FXCasted = cond.ConditionApplied.FXForConditionStay.Spawn();
            cond.FXCasted.transform.SetParent(transform, false);
        }

        if (ConditionAdded != null)
        {
            ConditionAdded(cond);
        }
	}

	public void RecalculateConditionTimes()
	{
		if (ConditionTimesChanged != null) {
			ConditionTimesChanged ();
		}
	}
    
    /// <summary>
    /// Iterates backward because RemoveCondition removes from ActiveConditons.
    /// </summary>
    public void RemoveAllConditions(bool showOnHistory = true)
    {
        for (int i = ActiveConditons.Count - 1; i >= 0; i--)
        {
            RemoveCondition(ActiveConditons[i], showOnHistory);
        }
    }
    
	public void RemoveCondition (ConditionCoolDownPair cond, bool showOnHistory = true)
	{
		if (cond.FXCasted != null) {
            // Order is important here!
            cond.FXCasted.GetComponentInChildren<Animator>().SetTrigger("clear");
		}
        // The shared charm marker is cleared when the charmed character is the current actor.
        if (cond.ConditionApplied.Type == ConditionType.Charm && cond.Target == TurnManager.CurrentPlayer)
        {
            ClearCharmFX();
        }

        if (TurnManager.CurrentPlayer == this && cond.ConditionApplied.Type == ConditionType.Blind)
        {
            Singleton<BlindController>.Instance.GoBlind(false);
        }

		ActiveConditons.Remove(cond);
        if (cond.Caster != null)
        {
            cond.Caster.CastedConditions.Remove(cond);
        }
        if (this != null && gameObject != null && showOnHistory)
		{
     
            Singleton<HistoryHandle>.Instance.AddCombatLog("-[2EE615]Removing " + cond.ConditionApplied.Type + " from " + name + "[-]", true);
		}
		if (cond.ConditionApplied.Type == ConditionType.Hidden && SaveData.CharSide == CharacterSide.Enemy) {
			GoInvisible (false);
		}
        if (ConditionRemoved != null)
        {
            ConditionRemoved(cond);
        }
		// TraitManager's aura cache is cleared after every removal, as SetHex does after moves.
		TraitManager.ClearAuraCache ();

    }
    
    /// <summary>
    /// The heal is adjusted by conditions and a trait multiplier, then capped at MaxHealth. Only
    /// the real gain is shown, e.g. 35 of 40 healed by 10 shows 5, while the combat log prints the
    /// adjusted amount.
    /// </summary>
    public void HealDamage(int heal)
    {
		var before = CurrentHealth;
        heal = (int)(ConditionManager.GetHealing(this, heal) * TraitManager.HealIncreaseModifier(this));
        CurrentHealth = Mathf.Min(CurrentHealth + heal, MaxHealth);
        int shown = CurrentHealth - before;
		if (shown != 0) {
			if (PerHexAction != null) {
				flyOkTime -= FlyAnimation;
			}
			Singleton<BattleUIManager>.Instance.ShowHeal (transform.position, CurrentHealth - before, Mathf.Max (0, flyOkTime - Time.time));
			Singleton<HistoryHandle>.Instance.AddCombatLog ("-[D4D117]" + name + " takes " + heal + " heal[-]", true);
			flyOkTime = Time.time + FlyAnimation;
			if (SaveData.CharSide == CharacterSide.Player) {
				SingletonWithFullInspector<AchievementManager>.Instance.CountHealForUnlock (shown);
			}
		}
    }

    /// <summary>
    /// Counts every cooldown slot down by one, never below zero, then raises TurnStarted.
    /// </summary>
    public void DecreaseCoolDowns()
    {
        for (int i = 0; i < SaveData.CoolDownDurations.Length; i++)
        {
            if (SaveData.CoolDownDurations[i] > 0)
            {
                SaveData.CoolDownDurations[i]--;
            }
        }
        if (TurnStarted != null)
        {
            TurnStarted();
        }
    }

    #endregion

    #region Movement Related
    /// <summary>
    /// Places the character instantly, updating occupancy and the saved hex.
    /// </summary>
    public void TeleportToHex(HexTileHandler hex)
    {
        SetHex(hex);
        transform.position = hex.GetPosInCharWorld();
    }


    /// <summary>
    /// Blocks a second MoveToHex while a move is running; cleared in MovementDone.
    /// </summary>
    bool moving = false;
    private System.Action MoveToHexCompleteCallback;

    /// <summary>
    /// Optional action run at each hex of the path; set by the after-burner and cleared when the
    /// walk ends.
    /// </summary>
    private System.Action<HexTileHandler> PerHexAction;

    /// <summary>
    /// Animated move. A target equal to the current hex, or null, ends the phase without calling
    /// the callback. PreSetDistance other than -1 moves straight in one segment and uses that count
    /// for timing; otherwise the path decides. Time is hexes × 0.4 × multiplier, e.g. 3 hexes at 1
    /// take 1.2 s; animationCode 3 uses LeapDuration.
    /// </summary>
    public void MoveToHex(HexTileHandler hex, System.Action callback, int PreSetDistance = -1, int animationCode = 0, float MovementSpeedMultiplier = 1f)
    {
        if (moving) { return; }
        if (CurrentHex == hex || hex == null)
        {
            if (hex == null){
                Debug.LogError("MoveToHex move was called with a null target hex");
            }
            Singleton<TurnManager>.Instance.EndPhase(this); return; 
        }
        MoveToHexCompleteCallback = callback;
        if (animationCode == 0){
            AnimationControl.MoveTrigger();
        } else if (animationCode == 1)
        {
            AnimationControl.PushTrigger();

        } else if (animationCode == 2)
        {
            AnimationControl.PullTrigger();
        }
        Vector3[] positionList = null;
        if (PreSetDistance != -1)
        {
            positionList = new Vector3[] { hex.GetPosInCharWorld() };
        }
        else
        {
            positionList = CurrentHex.PathToGivenHex(hex).ToArray();
        }

        if (positionList.Length == 0) { Singleton<TurnManager>.Instance.EndPhase(this); return; }
        moving = true;

        CheckDirection(positionList[positionList.Length - 1]);

        int MoveAmmonth = PreSetDistance;
        if (PreSetDistance == -1)
        {
            MoveAmmonth =  positionList.Length;
        }
        SingletonWithFullInspector<AchievementManager>.Instance.MoveHexCount(MoveAmmonth);
        float time = (MoveAmmonth * .4f * MovementSpeedMultiplier);
        if (animationCode == 3) { time = LeapDuration; }
        if (positionList.Length > 1)
        {
            iTween.MoveTo(gameObject, iTween.Hash("path", positionList, "easetype", iTween.EaseType.linear, "time", time));
        }
        else
        {
            iTween.MoveTo(gameObject, iTween.Hash("position", positionList[0], "easetype", iTween.EaseType.linear, "time", time));
        }
        if (gameObject != null)
        {
            // The per-hex list is taken before SetHex, because it is computed from the current
            // hex. SetHex moves occupancy to the target at the start of the animation.
            StartCoroutine(PerHexHandle(time, MoveAmmonth, hex, PerHexAction == null ? null : CurrentHex.PathToGivenHexInHexes(hex)));

            SetHex(hex);
        }
    }
    

    /// <summary>
    /// Applies Tormented damage every hex interval. Death stops the walk but still runs the
    /// completion callback. With a per-hex action, the character's occupancy follows the path step
    /// by step.
    /// </summary>
    private IEnumerator PerHexHandle(float time, int NumberOfHexes, HexTileHandler Target, IEnumerable<HexTileHandler> hexList)
    {
        float PerHexTime = time / NumberOfHexes;
        int tormentDamage = ConditionManager.GetTotalModifier(this, ConditionType.Tormented);
        int currentHexIndex = 0;
        while (currentHexIndex != NumberOfHexes)
        {
            yield return new WaitForSeconds(PerHexTime);
            TakeDamage(tormentDamage, ConditionToShow: ConditionType.Tormented);
            if (this.CurrentHealth <= 0) {
                if (MoveToHexCompleteCallback != null) {
                    MoveToHexCompleteCallback ();
                    MoveToHexCompleteCallback = null;
                }
                PerHexAction = null;
                yield break;
            }
            if (PerHexAction != null)
            {
                var hexNow = hexList.ElementAt(currentHexIndex);
                CurrentHex.charInside = null;
                hexNow.charInside = this;
                CurrentHex = hexNow;
                // With DoActionForLastHex false, the action is skipped on the final hex.
                if (DoActionForLastHex || currentHexIndex != NumberOfHexes - 1)
                {
                    PerHexAction(hexList.ElementAt(currentHexIndex));
                }
            }
            currentHexIndex++;
        }
        PerHexAction = null;
        // Waits one frame before finishing the move.
        yield return null;
        
        MovementDone();
    }

    void MovementDone()
    {
        moving = false;
		AnimationControl.StopTrigger();
        if (MoveToHexCompleteCallback != null)
        {
            MoveToHexCompleteCallback();
            MoveToHexCompleteCallback = null;
        }
    }

    /// <summary>
    /// Flips when the target lies on the x side the character is not facing.
    /// </summary>
    void CheckDirection(Vector3 target)
    {
        if ( (target.x > this.transform.position.x && SaveData.ReverseDirection) ||
                (target.x < this.transform.position.x && !SaveData.ReverseDirection))
        {
            FlipDirection();
        }
    }

    /// <summary>
    /// Toggles facing by mirroring the animator's z scale and setting its local rotation.
    /// </summary>
    public void FlipDirection()
    {
        SaveData.ReverseDirection = !SaveData.ReverseDirection;
        var scale = AnimationControl.AttachedAnimator.transform.localScale;
        scale.z = SaveData.ReverseDirection ? -1 : 1;
        AnimationControl.AttachedAnimator.transform.localScale = scale;
        
        var quaternion = AnimationControl.AttachedAnimator.transform.localRotation;
        quaternion.y = SaveData.ReverseDirection ? 180 : 0;
        AnimationControl.AttachedAnimator.transform.localRotation = quaternion;
    }

	#region We use this to mirror to front side of the char
	/// <summary>
	/// Forces the default facing: marks the character as reversed, then flips it back.
	/// </summary>
	public void ResetFlipDirection()
	{
        SaveData.ReverseDirection = true;
		FlipDirection ();
    }
    #endregion

    #region setters
    /// <summary>
    /// Frees the old hex only if it still points at this character, then occupies the new hex and
    /// records its index in SaveData.
    /// </summary>
    private void SetHex(HexTileHandler hex)
    {
        if (CurrentHex != null && CurrentHex.charInside == this)
        {
            CurrentHex.charInside = null; 
        }
        CurrentHex = hex;
        hex.charInside = this;
        SaveData.CurrentHex = CurrentHex.Index;
        TraitManager.ClearAuraCache();
    }
    #endregion

    #endregion


    #region Utility
    /// <summary>
    /// Maps a phase-local power index to a slot in the 9-slot cooldown array: movement +1, utility
    /// +3, attack +6; e.g. attack power 2 is slot 8.
    /// </summary>
    public static int GetPowerCooldownIndex (TurnManager.TurnPhases type, int index)
    {
        if (type == TurnManager.TurnPhases.Movement)
        {
            return index + 1;
        }
        if (type == TurnManager.TurnPhases.Utility)
        {
            return index + 3;
        }
        return index + 6;
    }

    public int RemainingCoolDownOfPower(TurnManager.TurnPhases type, int index)
    {
        return SaveData.CoolDownDurations[GetPowerCooldownIndex(type, index)];
    }

    public CharacterSide GetOppositeSide(CharacterSide side)
    {
        return side == CharacterSide.Player ? CharacterSide.Enemy : CharacterSide.Player;
    }

    private SpriteRenderer[] allSprites;
	#endregion

    /// <summary>
    /// Hides Component.print inside this class and prefixes the local time.
    /// </summary>
    private void print(string text)
    {
        Debug.Log(DateTime.Now + " - " + text);
    }

    /// <summary>
    /// Renders a 75x75 portrait from a camera placed in front of the neck bone, with eyes forced
    /// open. Players use the default facing and enemies are flipped. The previous render target and
    /// facing are restored, and null is returned when the bone path is missing.
    /// </summary>
    public Texture GetFacebookPicture()
    {
        Camera captureCamera = Singleton<CameraHandles>.Instance.ProfileCaptureCamera;
        Transform neck = transform.GetChild(0).Find("Gravity/Pelvis/Torso/Neck");
        if (neck == null)
        {
            return null;
        }
        bool wasReversed = SaveData.ReverseDirection;
        ResetFlipDirection();
        if (SaveData.CharSide == CharacterSide.Enemy)
        {
            FlipDirection();
        }
        EyeLidCloser eyeLids = neck.GetComponentInChildren<EyeLidCloser>();
        if (eyeLids != null)
        {
            eyeLids.ForceOpen();
        }
        captureCamera.transform.position = neck.position + new Vector3(0, HeadDistance, -3f);
        captureCamera.targetTexture = RenderTexture.GetTemporary(75, 75);
        captureCamera.Render();
        RenderTexture previousActive = RenderTexture.active;
        RenderTexture.active = captureCamera.targetTexture;
        Texture2D picture = new Texture2D(75, 75);
        picture.ReadPixels(new Rect(0, 0, picture.width, picture.height), 0, 0);
        picture.Apply();
        RenderTexture.active = previousActive;
        RenderTexture.ReleaseTemporary(captureCamera.targetTexture);
        captureCamera.targetTexture = null;
        ResetFlipDirection();
        if (wasReversed)
        {
            FlipDirection();
        }
        return picture;
    }


	/// <summary>
	/// The running MapTimer coroutine, if any.
	/// </summary>
	private Coroutine mapTimerHandle;

	public EventManager.EventHandler PersonaRemoved;

	/// <summary>
	/// Starts timed persona expiry only when some end dates are pending.
	/// </summary>
	public void StartMapCounters()
	{
		if (SaveData.PersonaEndDates.Count > 0) {
			mapTimerHandle = StartCoroutine (MapTimer ());
		}
	}

	public void StopMapTimers()
	{
		if (mapTimerHandle != null) {
			StopCoroutine (mapTimerHandle);
			mapTimerHandle = null;
		}
	}

	/// <summary>
	/// Waits until the earliest persona end time plus 0.2, measured against the map clock, then
	/// removes one expired persona, saves and notifies. If none has expired yet, it loops and waits
	/// again.
	/// </summary>
	private IEnumerator MapTimer()
	{
		while (SaveData.PersonaEndDates.Count > 0) {
			float time = SaveData.PersonaEndDates.Min (x => x.Second) - SingletonWithFullInspector<MapGenerator>.Instance.MapTime + 0.2f;
			yield return new WaitForSeconds (time);
			float maptime = SingletonWithFullInspector<MapGenerator>.Instance.MapTime;
			Pair<string, float> toRemove = SaveData.PersonaEndDates.FirstOrDefault (x => x.Second <= maptime);
			if (toRemove == null) {
                continue;
            }
            print("removing " + toRemove.First);
            CharacterUpgrades.Remove(CharacterUpgrades.FirstOrDefault (x => x.Name == toRemove.First));
            SaveData.PersonaEndDates.Remove(toRemove);
            SaveGameManager.SaveBattleGuys();
            SaveGameManager.SaveTeam();
            if (PersonaRemoved != null)
            {
                PersonaRemoved();
            }
		}
	}

    /// <summary>
    /// Removes every upgrade whose name matches any persona, clears all end dates, saves and
    /// notifies.
    /// </summary>
    public void ClearAllPersonas()
    {
        var allPersona = SingletonWithFullInspector<TraitManager>.Instance.Personas;
        
        CharacterUpgrades.RemoveAll (x => allPersona.Any (y => y.Name == x.Name));
        SaveData.PersonaEndDates.Clear();
        SaveGameManager.SaveBattleGuys();
        SaveGameManager.SaveTeam();
        if (PersonaRemoved != null)
        {
            PersonaRemoved();
        }
    }

	public bool isInvisible {
		get;
		private set;
	}

	public EventManager.EventHandlerWithBool GoneHidden;

	/// <summary>
	/// Does nothing when already in the requested state. The layer switch and the animator culling
	/// change happen at the FX hit. While hidden, the animator keeps animating even though the
	/// renderers sit on the hidden layer.
	/// </summary>
	public void GoInvisible(bool isHidden)
	{
		if (isInvisible == isHidden) {
			return;
		}
		isInvisible = isHidden;
		if (GoneHidden != null) {
			GoneHidden (isHidden);
		}
		PowerFXHandle fx = SingletonWithFullInspector<CharacterManager>.Instance.InvisiblePref.Spawn ();
		fx.transform.position = transform.position;
		Transform child = transform.GetChild (0);
		fx.CastSpell(() => {
			if(child == null){return;}
			if (isHidden) {
				foreach (var tr in child.GetComponentsInChildren<Renderer> (true)) {
					tr.gameObject.layer = HiddenLayer;
				}
				child.GetComponent<Animator> ().cullingMode = AnimatorCullingMode.AlwaysAnimate;
			} else {
				foreach (var tr in child.GetComponentsInChildren<Renderer> (true)) {
					tr.gameObject.layer = CharacterLayer;
				}
				child.GetComponent<Animator> ().cullingMode = AnimatorCullingMode.CullCompletely;
			}
		}
		,() => {
			Destroy(fx.gameObject);
		});
	}

    /// <summary>
    /// Serializable battle state of one character, returned by GetSaveData and adopted by
    /// RestoreSaveData.
    /// </summary>
    [Serializable]
    public class CharMainHandleBattleData
    {
        public string type;
        public int _currentHealth;
        public int CurrentHex;
        /// <summary>
        /// -1 until GetIndex resolves it.
        /// </summary>
        public int Index = -1;
        public CharacterSide CharSide;
        public bool ReverseDirection;
        /// <summary>
        /// Cooldown slots, indexed by GetPowerCooldownIndex.
        /// </summary>
        public int[] CoolDownDurations = new int[9];
        public string frozen;
        public bool NextAttackOnThisMisses;
        public List<Pair<string, int>> UpgradeWithCoolList;
        /// <summary>
        /// Each persona's name with the map time at which it expires.
        /// </summary>
        public List<Pair<string, float>> PersonaEndDates = new List<Pair<string, float>>();
        public ConditionCoolDownPair.ConditionSave[] ActiveConditons;
        public string PlayerName;
    }
}
