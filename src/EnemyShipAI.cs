/*
 * Drives one computer-controlled ship on a NavMesh. Each enabled ship runs the DoTheAI coroutine,
 * which in each pass either chases a MovingTarget, waits to reach an IslandTarget and then works
 * there, or calls DecideOnNextQuest for a new goal. Trigger and collision callbacks feed that loop
 * through shared fields such as MovingTarget, forceFindNewTarget and islandDestinationReached, and
 * AttackShip settles ship-against-ship fights at once with random damage rolls. Static fields
 * track the Jarls, the King, how many Viking ships are flagged for burning and which ship is under
 * the mouse; ResetStatics puts them back to their starting values. GetSave and ApplySave turn a
 * ship's state into an underscore-joined string and back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class EnemyShipAI : QuestableObject
{
    /// <summary>
    /// Divides the remaining path distance to get the loop's sleep time while the ship is unseen: 3
    /// units left gives 0.6 s, clamped to 0.2–1 s when chasing.
    /// </summary>
    const float FollowSleepDivider = 5;
    /// <summary>
    /// Scales how far ahead along the target's velocity the chase point is placed.
    /// </summary>
    const float MovingTargetHeading = 1;
    /// <summary>
    /// An escort slot transform is renamed to this to mark it taken. GetOfficerSlot skips such
    /// slots, and RemoveFollowOfficeTag renames them to "Empty" to free them.
    /// </summary>
    const string TakenKingSlotName = "TakenSlot";
    /// <summary>
    /// The radius used by PutTheShipArountPlayer, and the upper bound of the random x and z spread
    /// in PutTheShipAway.
    /// </summary>
    const int TeleportDist = 10;

    /// <summary>
    /// The upper bound of this ship's damage per combat round. Random.Range(1, Damage+1) yields 1
    /// to Damage inclusive. LockOnTarget also uses it to estimate whether a fight can be won.
    /// </summary>
    public int Damage = 5;

    [HideInInspector]
    public ShipPrefType PrefType;

    /// <summary>
    /// Set to MaxHealth in Awake. Combat can push it below zero.
    /// </summary>
    public int currentHealth;
	public int MaxHealth = 10;
    /// <summary>
    /// Capped at MaxResource whenever cargo is gathered. A full hold makes OnTriggerEnter ignore
    /// other ships unless this ship is escorting.
    /// </summary>
    public int CurrentResource;
    public int MaxResource = 10;

    public string CurrentBehaviourText = "Deciding on what to do";

    public ShipAIType ShipAI;

    /// <summary>
    /// Jarls add themselves in Awake. A King's Awake gives each listed Jarl an escort slot, so only
    /// Jarls that woke before the King are enlisted. A Jarl is removed when it is destroyed for
    /// good.
    /// </summary>
    public static List<EnemyShipAI> JarlList = new List<EnemyShipAI>(6);

    /// <summary>
    /// Counts the Viking ships flagged isDedicatedBurning. DoTheAI caps it at
    /// MapGenerator.DedicatedBurningVorns, and a permanent destruction decrements it.
    /// </summary>
    private static int NumberOfBurnVorns = 0;
    /// <summary>
    /// The ship whose tooltip is open, so SetCurrentBehavior can refresh that tooltip while it is
    /// shown.
    /// </summary>
    private static EnemyShipAI MouseOverShip = null;
    /// <summary>
    /// Troll is treated as "no target": Vikings raze islands in OnTriggerEnter only while this
    /// holds another race. It goes back to Troll when the King is destroyed.
    /// </summary>
    private static Race KingTargetRace = Race.Troll;
    public static EnemyShipAI TheKingHandle { get; private set; }

    /// <summary>
    /// Invoked when a Vorn ship locks onto the player.
    /// </summary>
    public static EventManager.EventHandler VornChasingPlayer;

	public Race ShipRace;

    public NavMeshAgent agent;

    public Rigidbody MyRigid;

    public EncounterCategory ShipEncounterCatagory;

    public bool BringingQuestToPlayer;

    public bool RespawnWhenDead;

    /// <summary>
    /// TriggerBoost adds and removes SpeedIncreaseByDust once per boost stack, and agent.speed is
    /// always recomputed as StartingSpeed times this value.
    /// </summary>
    private float CurrentSpeedMultiplier = 1;
    /// <summary>
    /// The transform being chased or followed: the player ship, another ship, or an escort slot
    /// under a Jarl or King. While it is set it outranks IslandTarget, and DoTheAI clears
    /// IslandTarget.
    /// </summary>
    public Transform MovingTarget;

    public IslandHandler IslandTarget;
    /// <summary>
    /// The previous IslandTarget, recorded by GoToIsland. FindCloseToPlayer skips it so the ship
    /// does not pick the same island twice in a row.
    /// </summary>
    private IslandHandler LastTargetIsland;

    public VisibilityTracker VisiblityChecker;

    public SpriteRenderer SpriteToRender;

    public Transform FightFX;
    public Transform HealFX;
    public Transform BoardingFX;
    public Transform GetResourceFX;
    public Transform DropResourceFX;

    private Animator animator;
	public enum ShipAICurrentAction
	{
		idle,
		PursuingShip,
		Healing,
		GoinToHomeland,
		Concuring
	}
    public string CurrentBehaviour;
    public string CurrentBehaviourParameter;
    /// <summary>
    /// A dirty flag. ShowTooltip rebuilds the text only after a behaviour change.
    /// </summary>
    private bool BehaviourChanced;

    /// <summary>
    /// Stores the behaviour key and its parameter and marks the text dirty. If this ship's tooltip
    /// is open, it is redrawn at once.
    /// </summary>
    void SetCurrentBehavior(string text, string parameter = "")
    {
        CurrentBehaviour = text;
        CurrentBehaviourParameter = parameter;
        BehaviourChanced = true;
        if (MouseOverShip == this)
        {
            ShowTooltip();
        }
    }

    /// <summary>
    /// A known key picks a random template from MapGenerator.ShipBehaviorTexts and fills {0} with
    /// the parameter, so ("General_Chase", "you") gives some chase line naming "you". An unknown
    /// key is shown as it is.
    /// </summary>
    private void ShowTooltip()
    {
        if (BehaviourChanced)
        {
            if (MapGenerator.ShipBehaviorTexts.ContainsKey(CurrentBehaviour))
            {
                CurrentBehaviourText = string.Format(MapGenerator.ShipBehaviorTexts[CurrentBehaviour].RandomItem(),
                    CurrentBehaviourParameter);
            }
            else
            {
                CurrentBehaviourText = CurrentBehaviour;
            }
            BehaviourChanced = false;
        }
        SingletonWithFullInspector<ShipToolTipHandle>.Instance.SetToolTipForShip(this);
    }

    /// <summary>
    /// Selects the targeting and combat branches taken in OnTriggerEnter, OnCollisionEnter and
    /// HandleReachedTheTargetIsland.
    /// </summary>
    public enum ShipAIType
    {
        Viking,
        Boat, 
        RaceShip,
        Guild,
        AdvantureShip,
        EverGuard, Pirate, Jarl, King, RaceScout, RaceMerchant
    }

    public AudioClip ExplodeSound;

    /// <summary>
    /// Static fields keep their values across Unity scene loads, so stale Jarls, King or counters
    /// remain unless this is called.
    /// </summary>
    public static void ResetStatics()
    {
        JarlList = new List<EnemyShipAI>(6);
        NumberOfBurnVorns = 0;
        TheKingHandle = null;
        MouseOverShip = null;
        KingTargetRace = Race.Troll;
        TheKingHandle = null;
    }

    /// <summary>
    /// Subscribes to the visibility events, fills health and caches the base NavMesh speed that all
    /// later speed changes are scaled from.
    /// </summary>
    private void Awake()
    {
        VisiblityChecker.Visible += HandlePlayerSightEnter;
        VisiblityChecker.Invisible += HandlePlayerSightExit;
        currentHealth = MaxHealth;
        StartingSpeed = agent.speed;
        animator = GetComponentInChildren<Animator>();
        // Random.Range with ints excludes the maximum, so a ship tolerates 30 to 49 stuck checks
        // before it is nudged.
        StayStillLimit = UnityEngine.Random.Range(30, 50);
        if (ShipAI == ShipAIType.King)
        {
            TheKingHandle = this;
            foreach (var jarl in JarlList)
            {
                jarl.GetOfficerSlot(this);
                jarl.SetCurrentBehavior("Following the King", string.Empty);
            }
        }
        else if (ShipAI == ShipAIType.Jarl)
        {
            JarlList.Add(this);
        }
    }

    public string GetSave()
    {
        if (transform == null)
        {
            Debug.LogError("Somehow the transform was null but we wanted to save the ship!");
            // The fallback writes 10 in place of both coordinates, so every field keeps the same
            // index for ApplySave.
            return (int)PrefType + "_" + (int)ShipEncounterCatagory + "_" + currentHealth + "_" + CurrentResource + "_" + 10 + "_" + 10 + "_" + (int)ShipAI + (ShipAI == ShipAIType.RaceMerchant ? "_" + (int)ShipRace : string.Empty);
        }
		// Save layout, joined with "_": PrefType, encounter category, health, resource, local x,
		// local z, ShipAI, and the race only for RaceMerchant. ApplySave reads health and resource
		// from indexes 2 and 3, and ShipAI and race from indexes 6 and 7.
		return (int)PrefType + "_" + (int)ShipEncounterCatagory + "_" + currentHealth + "_" + CurrentResource + "_" + transform.localPosition.x + "_" + transform.localPosition.z+"_"+(int)ShipAI + (ShipAI==ShipAIType.RaceMerchant?"_"+(int)ShipRace:string.Empty);
    }

    /// <summary>
    /// Restores only health, resource, ShipAI and, for merchants, race. PrefType, category and
    /// position (indexes 0, 1, 4 and 5) are not read here. Data with fewer than 7 fields keeps the
    /// ShipAI already on the component.
    /// </summary>
    public void ApplySave(string[] Data)
    {
        currentHealth = int.Parse(Data[2]);
        CurrentResource = int.Parse(Data[3]);
        if (Data.Length >= 7)
        {
            ShipAI = (ShipAIType)int.Parse(Data[6]);
            if (ShipAI == ShipAIType.RaceMerchant)
            {
                ShipRace = (Race)int.Parse(Data[7]);
            }
        }
    }

    void OnMouseEnter()
    {
        ShowTooltip();
        MouseOverShip = this;
    }

    /// <summary>
    /// Clears MouseOverShip only if it still points here, so entering another ship first is not
    /// undone.
    /// </summary>
    void OnMouseExit()
    {
        SingletonWithFullInspector<ShipToolTipHandle>.Instance.CloseToolTip(transform);
        if (MouseOverShip == this)
        {
            MouseOverShip = null;
        }
    }

    /// <summary>
    /// Also runs after the teleports in PutTheShipArountPlayer and PutTheShipAway, which toggle the
    /// GameObject. Unity stops a GameObject's coroutines when it is deactivated, so the AI loop is
    /// restarted here, and boost and slow-down state is reset.
    /// </summary>
    private void OnEnable()
    {
        if (isSlowMoving)
        {
            isSlowMoving = false;
            agent.speed = StartingSpeed;
        }

        // Re-issues the current destination, because the agent may have lost its path while
        // disabled.
        if (agent.isOnNavMesh)
        {
            if (MovingTarget != null)
            {
                agent.destination = MovingTarget.position;
            }
            else if (IslandTarget != null)
            {
                agent.destination = IslandTarget.transform.position;
            }
        }
        CurrentSpeedMultiplier = 1;
        numberOfSpeedInAction = 0;
        StartCoroutine(DoTheAI());

        // Ships carrying a quest get a speed boost each time they are enabled.
        if (BringingQuestToPlayer)
        {
            StartCoroutine(TriggerBoost());
        }
    }

    /// <summary>
    /// Tops boost stacks up to the current difficulty. With difficulty 3 and 1 stack active, it
    /// adds 2 stacks, raises the multiplier by 2×SpeedIncreaseByDust and sets dust emission to 30.
    /// After SpeedIncreaseDuration, exactly those 2 stacks are removed. If the active stacks
    /// already meet the difficulty, nothing happens.
    /// </summary>
    IEnumerator TriggerBoost()
    {
        int Max = MapGenerator.GetCurrentDifficulty();
        int count = Max - numberOfSpeedInAction;
        if (count < 1)
        {
            yield break;
        }
        numberOfSpeedInAction += count;
        DustEmition.emissionRate = (10f * numberOfSpeedInAction);
        DustEmition.enableEmission = true;
        CurrentSpeedMultiplier += SingletonWithFullInspector<MapGenerator>.Instance.SpeedIncreaseByDust * count;
        agent.speed = StartingSpeed * CurrentSpeedMultiplier;
        yield return new WaitForSeconds(SingletonWithFullInspector<MapGenerator>.Instance.SpeedIncreaseDuration);
        CurrentSpeedMultiplier -= SingletonWithFullInspector<MapGenerator>.Instance.SpeedIncreaseByDust * count;
        numberOfSpeedInAction -= count;
        agent.speed = StartingSpeed * CurrentSpeedMultiplier;
        DustEmition.enableEmission = false;
    }

	/// <summary>
	/// The number of boost stacks currently applied by running TriggerBoost coroutines.
	/// </summary>
	int numberOfSpeedInAction=0;
	/// <summary>
	/// The agent speed captured in Awake. It is the baseline for boosts and for the quarter-speed
	/// trailing.
	/// </summary>
	float StartingSpeed;
    /// <summary>
    /// Set while a passive ship trails the player at quarter speed. CancelTargetLock and OnEnable
    /// restore full speed.
    /// </summary>
    bool isSlowMoving;
    public ParticleSystem DustEmition;

    bool isDedicatedBurning = false;
    /// <summary>
    /// True for a Guild ship whose PrefType name matches a party member's class. Such ships trail
    /// the player in OnTriggerEnter.
    /// </summary>
    bool PlayerGuildShip = false;

    /// <summary>
    /// Unless teleport is false or the ship is already within 10 units, the ship is first moved
    /// next to the player. It then chases the player, carrying the encounter.
    /// </summary>
    public void BringQuestToThePlayer(Encounter_Holder encounter, bool teleport = true)
    {
        if (teleport && !ClosePlayerScreen())
        {
            PutTheShipArountPlayer();
        }
        MovingTarget = Singleton<PlayerShipHandle>.Instance.transform;
        BringingQuestToPlayer = true;
        SetCurrentBehavior("General_Message", string.Empty);
        SetQuest(encounter);
    }

    public bool ClosePlayerScreen()
    {
        // Compares squared distance against 100, so this is true within 10 units.
        return (Singleton<PlayerShipHandle>.Instance.transform.localPosition - transform.localPosition).sqrMagnitude < 100f;
    }

    /// <summary>
    /// Returns the nearest island that passes the filter.
    /// </summary>
    private IslandHandler FindClosestIslandOf(Func<IslandHandler,bool> comparer)
    {
        Vector3 myPos = transform.position;

        return SingletonWithFullInspector<MapGenerator>.Instance.IslandList.Where(comparer).MinElement(x => ((x.transform.position - myPos).sqrMagnitude));
    }

    /// <summary>
    /// Sorts matching islands by distance, keeps the nearest randomWindow of them (5 by default)
    /// and picks one at random. This gives variety without sending ships across the map.
    /// </summary>
    private IslandHandler FindCloseRandomIslandOf(Func<IslandHandler, bool> comparer, int randomWindow = 5)
    {
        Vector3 myPos = transform.position;

        return
            SingletonWithFullInspector<MapGenerator>.Instance.IslandList.Where(comparer)
                .OrderBy(x => (x.transform.position - myPos).sqrMagnitude).Take(randomWindow).RandomItem();
    }
    
    /// <summary>
    /// Picks at random among matching islands closer than MaxDist. The squared comparison uses 400
    /// for the default of 20.
    /// </summary>
    private IslandHandler FindCloseEnoughIslandOf(Func<IslandHandler, bool> comparer,float MaxDist = 20)
    {
        Vector3 myPos = transform.position;
        float MaxSqr = MaxDist * MaxDist;

        return
            SingletonWithFullInspector<MapGenerator>.Instance.IslandList.Where(comparer).Where(x => (x.transform.position - myPos).sqrMagnitude < MaxSqr).RandomItem();
    }

    private IslandHandler FindRandomByComparison(Func<IslandHandler, bool> comparer)
    {
        return SingletonWithFullInspector<MapGenerator>.Instance.IslandList.Where(comparer).RandomItem();
    }

    /// <summary>
    /// Returns the island nearest the player's local position, excluding the last target island.
    /// </summary>
    private IslandHandler FindCloseToPlayer()
    {
        Vector3 myPos = Singleton<PlayerShipHandle>.Instance.transform.localPosition;

        return
            SingletonWithFullInspector<MapGenerator>.Instance.IslandList.Where(x=>x!=LastTargetIsland)
                .MinElement(x => ((x.transform.position - myPos).sqrMagnitude));
    }

    /// <summary>
    /// Does setup, then loops with one branch per pass, in priority order: the King heading to the
    /// Citidel, a forced retarget (skipped while carrying a quest or escorting), chasing
    /// MovingTarget, choosing a goal when there is none, and working at a reached island. After
    /// each pass it handles an agent that is off the NavMesh and detects a ship that is stuck.
    /// </summary>
    IEnumerator DoTheAI()
    {
        // Burning slots go to the first Viking ships that start while the count is below the
        // MapGenerator limit.
        if (ShipAI == ShipAIType.Viking && !isDedicatedBurning && NumberOfBurnVorns<SingletonWithFullInspector<MapGenerator>.Instance.DedicatedBurningVorns)
        {
            isDedicatedBurning = true;
            NumberOfBurnVorns++;
        }
        // An adventurer that is re-enabled while docked stays hidden for 4 to 9 seconds, then
        // shows itself again, frees the island and restores its collider.
        if (ShipAI == ShipAIType.AdvantureShip && IslandTarget != null)
        {
            yield return new WaitForSeconds(UnityEngine.Random.Range(4, 10));
            transform.GetChild(0).gameObject.SetActive(true);
            IslandTarget.SetAdvanturerHere(false);
            GetComponent<SphereCollider>().enabled = true;
            IslandTarget = null;
        }

        yield return null;
        
        if (ShipAI == ShipAIType.Guild)
        {
            string GuildName = Enum<ShipPrefType>.ToString(PrefType);

            
            var haveTheMatchingClass = PartyManager.AllParty.Any(x => x.Stats.ClassAsString == GuildName);

            if (haveTheMatchingClass)
            {
                PlayerGuildShip = true;
            }
        }

        // Unseen ships start after a random 0.5 to 1 s delay. A visible ship with no target gets a
        // random point 10 units away so it starts moving.
        if (!inSight)
        {
            yield return new WaitForSeconds(UnityEngine.Random.Range(0.5f, 1f));
        }
        else if (MovingTarget == null && IslandTarget == null)
        {
            agent.SetDestination(transform.localPosition +
                                 Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0)*new Vector3(10, 0, 0));
        }

        // Flips the sprite to match the direction of travel every 0.2 s.
        InvokeRepeating("CheckHeading", 0.2f, 0.2f);
        // Ends when the component is disabled. HandleReachedTheTargetIsland does this at the
        // Citidel.
        while (enabled)
        {
            // A quest carrier always re-acquires the player after anything clears MovingTarget.
            if (BringingQuestToPlayer && MovingTarget == null)
            {
                MovingTarget = Singleton<PlayerShipHandle>.Instance.transform;
            }

            if (KingMovingToCitidel)
            {
                // If the Citidel is already invaded, the ship turns off its colliders and stops
                // its AI for good.
                if (SaveGameManager.Data.KingHasInvadedTheCitidel)
                {
                    //Ok someone has already beaten us to it
                    foreach (var collider in GetComponentsInChildren<Collider>(true))
                    {
                        collider.enabled = false;
                    }
                    yield break;
                }
                if (agent.hasPath)
                {
                    // Within 2 units (squared 4) of the Citidel, the invasion is recorded and the
                    // ship sails onto the Citidel island. GoToIsland only returns once the path is
                    // computed; arrival is handled later by collision.
                    if ((transform.localPosition - MapGenerator.CitidelPos).sqrMagnitude < 4)
                    {
                        SingletonWithFullInspector<MapGenerator>.Instance.KingHasInvadedCitidel();
                        yield return StartCoroutine(GoToIsland(MapGenerator.Citidel));
                        foreach (var collider in GetComponentsInChildren<Collider>(true))
                        {
                            collider.enabled = false;
                        }
                        SaveGameManager.SetEncounterVariable("KingInvaded",false,1);
                        //Game is done
                        yield break;
                    }
                    else
                    {
                        yield return new WaitForSeconds(1);
                    }
                }
                else
                {
                    // No path yet: stop, request one, poll every 0.5 s until it is computed, then
                    // resume with braking on.
                    agent.Stop();
                    MovingTarget = null;
                    agent.SetDestination(MapGenerator.CitidelPos);
                    do
                    {
                        yield return new WaitForSeconds(0.5f);
                    } while (agent.pathPending);
                    agent.autoBraking = true;
                    agent.Resume();
                }
            }
            else if (forceFindNewTarget && !BringingQuestToPlayer && !FollowingHigherRank)
            {
                forceFindNewTarget = false;
                MovingTarget = null;
                yield return StartCoroutine(DecideOnNextQuest());
            }
            else if (MovingTarget != null)
            {
                IslandTarget = null;
                // If the chased object has been deactivated, for example destroyed or pooled, a
                // new goal is chosen.
                if (!MovingTarget.gameObject.activeSelf)
                {
                    yield return StartCoroutine(DecideOnNextQuest());
                }
                else
                {
                    Vector3 target = MovingTarget.position;
                    if (inSight)
                    {
                        // Leads a visible target more than about 0.7 units away (squared 0.5). The
                        // aim point moves ahead by velocity × MovingTargetHeading ×
                        // clamp01(squared distance). At a squared distance of 0.6 it leads by 0.6
                        // s of the target's motion; at 1 or more, by a full second.
                        if ((target - transform.position).sqrMagnitude > 0.5f)
                        {
                            Rigidbody targetRigid = MovingTarget.GetComponent<Rigidbody>();
                            if (targetRigid != null)
                            {
                                float dist = (target - transform.position).sqrMagnitude;
                                target += targetRigid.velocity*(MovingTargetHeading*Mathf.Clamp01(dist));
                            }
                        }
                    }
                    agent.destination = target;
                    if (animator != null)
                    {
                        // Squared speed divided by 2.25, so the animation plays at normal rate
                        // when the ship moves at 1.5 units/s.
                        animator.speed = agent.velocity.sqrMagnitude/2.25f;
                    }
                    if (inSight)
                    {
                        yield return new WaitForSeconds(0.1f);
                    }
                    else
                    {
                        yield return new WaitForSeconds(Mathf.Clamp(agent.remainingDistance/FollowSleepDivider, 0.2f, 1f));
                    }
                }
            }
            else if (IslandTarget == null)
            {
                yield return StartCoroutine(DecideOnNextQuest());
            }
            else
            {
                // OnCollisionEnter sets this flag when the ship touches its target island.
                if (islandDestinationReached)
                {
                    islandDestinationReached = false;
                    yield return StartCoroutine(HandleReachedTheTargetIsland());

                    if (!enabled)//We sunk while we were working, so we need to stop our selfs
                    {
                        yield break;
                    }

                    yield return StartCoroutine(DecideOnNextQuest());
                }

                else if (animator != null)
                {
                    if (agent.speed == 0)
                    {
                        animator.speed = 0f;
                    }
                    else
                    {
                        // The ratio of squared speeds: 1 at full agent speed, lower while
                        // accelerating or braking.
                        animator.speed = agent.velocity.sqrMagnitude/(agent.speed*agent.speed);
                    }
                    float waitTime = inSight ? 0.1f : 1;
                    yield return new WaitForSeconds(waitTime);
                }
                else
                {
                    // Without an animator, the wait scales with the remaining distance and is
                    // clamped to 0.7–3 s.
                    yield return new WaitForSeconds(Mathf.Clamp(agent.remainingDistance/FollowSleepDivider, 0.7f, 3f));
                }
            }
            // An agent that has left the NavMesh is teleported near the player. The re-enable
            // starts a fresh DoTheAI through OnEnable.
            if (!agent.isOnNavMesh)
            {
                PutTheShipArountPlayer();
            }

            remainingDist = agent.remainingDistance;
            // Moving less than 0.2 units (squared 0.04) from LastPos counts as one still tick.
            // LastPos only updates after a larger move, so slow drift still builds up the count.
            // At the limit the ship heads to a random point 10 units away, waits 2 s, then forces
            // a retarget.
            if ((transform.position - LastPos).sqrMagnitude < 0.04f)
            {
                StayStillCount++;
                if (StayStillCount > StayStillLimit)
                {
                    agent.destination = transform.localPosition +
                                        Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0)*new Vector3(10, 0, 0);
                    StayStillCount = 0;
                    yield return new WaitForSeconds(2f);
                    forceFindNewTarget = true;
                }
            }
            else
            {
                LastPos = transform.position;
                StayStillCount = 0;
            }
        }
    }
    private Vector3 LastPos = Vector3.zero;
    public int StayStillCount = 0;
    private int StayStillLimit = 15;
    public float remainingDist = -7;
    private bool KingMovingToCitidel;

    /// <summary>
    /// Set when no shipyard island of the ship's race exists. The next own-race island visit then
    /// drops cargo even without a shipyard.
    /// </summary>
    bool sailToCreateDocs = false;

    /// <summary>
    /// Prefers a random own-race island with a shipyard. Otherwise it takes the own-race island
    /// holding the most resource and flags it for a cargo drop.
    /// </summary>
    IslandHandler FindAndDropResource()
    {
        var DropPos = FindRandomByComparison(x => x.HasShipYard && x.RaceInside == ShipRace);
        if (DropPos == null)
        {
            DropPos =
                SingletonWithFullInspector<MapGenerator>.Instance.IslandList.Where(x => x.RaceInside == ShipRace)
                    .MaxElement(x => x.CurrentResource);
            sailToCreateDocs = true;
        }
        SetCurrentBehavior("General_Dropping_Resource");
        return DropPos;
    }

    /// <summary>
    /// A null target is replaced by a random island, and the ship wanders. The ship records the
    /// previous target and clears its chase, escort, retarget and arrival state. It aims at a small
    /// offset from the island centre and resumes once the path is computed. Arrival is not awaited
    /// here.
    /// </summary>
    IEnumerator GoToIsland(IslandHandler target)
    {
        if (target == null)
        {
            target = SingletonWithFullInspector<MapGenerator>.Instance.IslandList.RandomItem();
            SetCurrentBehavior("Wandering around");
        }
        LastTargetIsland = IslandTarget;
        IslandTarget = target;
        forceFindNewTarget = false;
        islandDestinationReached = false;
        agent.Stop();
        RemoveFollowOfficeTag();
        MovingTarget = null;

        agent.SetDestination(IslandTarget.transform.position + new Vector3(UnityEngine.Random.Range(-0.514f, 0.617f), 0, -0.721f));
        do
        {
            yield return new WaitForSeconds(0.5f);
        } while (agent.pathPending);
        agent.autoBraking = true;
        agent.Resume();
    }

    /// <summary>
    /// Called when the quest is delivered. The next loop pass drops the player as target and picks
    /// a new goal.
    /// </summary>
    public void HasMetWithPlayer()
    {
        forceFindNewTarget = true;
        BringingQuestToPlayer = false;
    }

    /// <summary>
    /// At the Citidel the ship stops and disables itself, ending its loop. Human ships other than
    /// EverGuard only repair. Ships at a conquerable island of another race take resources and may
    /// flip it. Ships at an own-race island repair, then drop or load cargo.
    /// </summary>
    IEnumerator HandleReachedTheTargetIsland()
    {
        if (IslandTarget == MapGenerator.Citidel)
        {
            print("King has invaded the Citidel");
            agent.Stop();
            agent.enabled = false;
            enabled = false;
            yield break;
        }
        // The adventurer hides its visuals and collider for 5 to 14 s. A full-health ship pauses:
        // Random.Range(1, 2) with ints is always 1, so 1 s. Repair adds 1 health every 1.25 s and
        // stops if the island turns Vorn.
        if (ShipRace == Race.Human && ShipAI != ShipAIType.EverGuard)
        {
            if (ShipAI == ShipAIType.AdvantureShip)
            {
                IslandTarget.SetAdvanturerHere(true);
                transform.GetChild(0).gameObject.SetActive(false);
                var collider = GetComponent<SphereCollider>();
                collider.enabled = false;
                yield return new WaitForSeconds(UnityEngine.Random.Range(5, 15));
                transform.GetChild(0).gameObject.SetActive(true);
                IslandTarget.SetAdvanturerHere(false);
                collider.enabled = true;
            }
            else if (currentHealth == MaxHealth)
            {
                yield return new WaitForSeconds(UnityEngine.Random.Range(1, 2));
            }
            while (MaxHealth > currentHealth)
            {
                SetCurrentBehavior("General_Currently_Repairing");
                CreateHealFX();
                yield return new WaitForSeconds(1.25f);
                currentHealth += 1;

                if (IslandTarget.RaceInside == Race.Vorn)
                {
                    break;
                }
            }

            yield break;
        }

        // The island must be held by another race and be conquerable (the King ignores
        // NonConcurable). Scouts never conquer.
        if (IslandTarget.RaceInside != ShipRace && (!IslandTarget.NonConcurable || ShipAI==ShipAIType.King) && ShipAI!=ShipAIType.RaceScout)
        {
            // Repairs first only when the island's flora belongs to this ship's race. The whole
            // visit ends if the island turns Vorn.
            if (MaxHealth > currentHealth && MapGenerator.GetRaceOfIslandType(IslandTarget.FloraHere) == ShipRace)
            {
                while (MaxHealth > currentHealth)
                {
                    SetCurrentBehavior("General_Currently_Repairing");
                    CreateHealFX();
                    yield return new WaitForSeconds(1.25f);
                    currentHealth += 1;

                    if (IslandTarget.RaceInside == Race.Vorn)
                    {
                        yield break;
                    }
                }
            }

            SetCurrentBehavior("General_Currenly_Concurring");
            if (ShipAI != ShipAIType.EverGuard)
            {
                CreatePickFX();
            }
            // Takes up to MaxResource from the island. EverGuard drains it but keeps nothing, and
            // any cargo above MaxResource is lost. With MaxResource 10, an island holding 25 and a
            // ship carrying 4, the island drops to 15 and the ship ends at 10.
            var resourceToGet = Mathf.Min(MaxResource, IslandTarget.CurrentResource);
            IslandTarget.CurrentResource -= resourceToGet;
            if (ShipAI != ShipAIType.EverGuard)
            {
                CurrentResource = Mathf.Min(MaxResource, CurrentResource + resourceToGet);
            }

            // Only Vorn, Human or the island's original race can flip it, and only once its
            // resource reaches 0. Otherwise it shows defence effects.
            if (ShipRace == Race.Vorn || ShipRace == Race.Human || IslandTarget.OriginalRace == ShipRace)
            {
                if (IslandTarget.CurrentResource <= 0)
                {
                    IslandTarget.CreateConcuerFX();
                    yield return new WaitForSeconds(0.5f);
                    IslandTarget.SetToRace(ShipRace);
                }
                else
                {
                    IslandTarget.CreateDefendFX();
                }
            }

            yield return new WaitForSeconds(1.5f);

            if (ShipAI == ShipAIType.King)
            {
                SaveGameManager.Data.KingInvadeCount++;
            }
            yield break;
        }
        
        // Repairs by max(1, MaxHealth/10) every 1.25 s: 2 per tick at MaxHealth 25, 1 at MaxHealth
        // 8. Repair stops if the island changes hands.
        if (IslandTarget.RaceInside == ShipRace)
        {
            while (MaxHealth > currentHealth)
            {
                SetCurrentBehavior("General_Currently_Repairing");
                CreateHealFX();
                yield return new WaitForSeconds(1.25f);
                currentHealth += Mathf.Max(1, MaxHealth / 10);

                if (IslandTarget.RaceInside != ShipRace)
                {
                    yield break;
                }
            }

            // Unloads all cargo at a shipyard or the flagged island. Otherwise it loads up to its
            // free capacity from the island.
            if (sailToCreateDocs || IslandTarget.HasShipYard)
            {
                sailToCreateDocs = false;
                CreateDropFX();
                yield return new WaitForSeconds(1.5f);
                IslandTarget.DropResources(CurrentResource);
                CurrentResource = 0;
            }
            else
            {
                var resourceToGet = Mathf.Min(IslandTarget.CurrentResource, MaxResource - CurrentResource);
                if (resourceToGet != 0)
                {
                    CreatePickFX();
                    yield return new WaitForSeconds(1.5f);
                    IslandTarget.CurrentResource -= resourceToGet;
                    CurrentResource += resourceToGet;
                }
            }
        }
    }

	bool isReverse=false;
	/// <summary>
	/// Mirrors the first child on X while the ship moves left. isReverse avoids rewriting the scale
	/// every call.
	/// </summary>
	void CheckHeading()
	{
		if (agent.velocity.x < 0) {
			if(!isReverse)
			{
				transform.GetChild(0).localScale = new Vector3(-1,1,1);
				isReverse = true;
			}
		} else {
            if(isReverse)
            {
                transform.GetChild(0).localScale = new Vector3(1, 1, 1);
                isReverse = false;
            }
        }
	}

    /// <summary>
    /// A "Ship" collider with no EnemyShipAI in its parents is the player. Passive ship types and
    /// matching guild ships trail the player at quarter speed. Unless escorting, a ship below half
    /// health or with full cargo then ignores the contact. After that, each ShipAI type applies its
    /// own targeting rule.
    /// </summary>
    void OnTriggerEnter(Collider other)
    {
        if (other.tag == "Ship")
        {
            var enemyShipAI = other.GetComponentInParent<EnemyShipAI>();
            if (enemyShipAI == null)
            {
                if (ShipAI == ShipAIType.RaceMerchant || ShipAI == ShipAIType.AdvantureShip ||
                    ShipAI == ShipAIType.Boat || PlayerGuildShip)
                {
                    PursueTargetShip(other.transform);
                    isSlowMoving = true;
                    agent.speed = StartingSpeed/4;
                }
            }
            if (!FollowingHigherRank)
            {
                if (currentHealth < MaxHealth/2 || CurrentResource == MaxResource)
                {
                    return;
                }
            }
            if (ShipAI == ShipAIType.Viking)
            {
                if (MovingTarget == null && enemyShipAI != null && enemyShipAI.ShipAI == ShipAIType.Jarl)
                {
                    GetOfficerSlot(enemyShipAI);
                }
                else if (!isDedicatedBurning &&MovingTarget == null && UnityEngine.Random.Range(0, 1f) > 0.7f || enemyShipAI == null || FollowingHigherRank)
                {
                    LockOnTarget(other);
                }
            }
            else if (ShipAI == ShipAIType.Pirate)
            {
                if (MovingTarget == null && enemyShipAI != null)
                {
                    LockOnTarget(other);
                }
            }
            else if (ShipAI == ShipAIType.RaceShip || ShipAI == ShipAIType.RaceScout)
            {
                if (enemyShipAI == null)
                {
                    // Attacks the player only when the alliance score for this race is -2 or
                    // lower.
                    if (GetShipAllincePoint() <= -2)
                    {
                        LockOnTarget(other);
                    }
                }
                else if(enemyShipAI.ShipRace == ShipRace.GetEnemyRace())
                {
                    LockOnTarget(other);
                }
            }
            else if (ShipAI == ShipAIType.EverGuard)
            {
                // EverGuard attacks the player only while the party carries more Dust than
                // MaxDustCarryLimit.
                if (enemyShipAI == null && SingletonWithFullInspector<PartyManager>.Instance.Dust > SingletonWithFullInspector<GameSettings>.Instance.MaxDustCarryLimit)
                {
                    LockOnTarget(other);
                }
            }
        }
        else if (KingTargetRace!=Race.Troll && ShipAI == ShipAIType.Viking && other.tag == "Island" && IslandTarget == null)
        {
            var Island = other.GetComponent<IslandHandler>();
            if (Island.RaceInside == KingTargetRace)
            {
                StartCoroutine(GoToIsland(Island));

                SetCurrentBehavior("Vorn_Ship_Raze");
            }
        }
    }

    private int GetShipAllincePoint()
    {
        return PartyManager.GetAllienceScore(ShipRace);
    }

    /// <summary>
    /// For the player, unless ForceResumeGame is set, the ship boosts, leaves any escort slot,
    /// chases and shows boarding effects; Vorn ships also raise VornChasingPlayer. Other non-Vorn
    /// ships are skipped if they carry a quest or are stronger. The check compares the rounds
    /// needed to kill each side: target health 10 against Damage 5 is 2 rounds, own health 6
    /// against their Damage 2 is 3 rounds, and since 2 ≤ 3 the ship chases.
    /// </summary>
    private void LockOnTarget(Collider other)
    {
        var enemyShipAI = other.GetComponentInParent<EnemyShipAI>();
        if (enemyShipAI == null)
        {
            if (PlayerShipHandle.ForceResumeGame)
            {
                return;
            }
            StartCoroutine(TriggerBoost());
            RemoveFollowOfficeTag();
            PursueTargetShip(other.transform);
            SetCurrentBehavior("General_Chase", "you");
            if (ShipRace == Race.Vorn && VornChasingPlayer != null)
            {
                VornChasingPlayer();
            }
            CreateBoardingFX();
        }
        else if(enemyShipAI.ShipRace!=Race.Vorn)
        {
            if (enemyShipAI.PreSetEncounter != null)
            {
                return;
            }
            if (((float) enemyShipAI.currentHealth/Damage) > ((float) currentHealth/enemyShipAI.Damage))
            {
                return;
            }
            RemoveFollowOfficeTag();
            PursueTargetShip(enemyShipAI.transform);

            // Cuts the name before the "(Clone" suffix that Unity adds to instantiated objects,
            // for the tooltip.
            var name = MovingTarget.name.Substring(0, MovingTarget.name.IndexOf("(Clone"));
            SetCurrentBehavior("General_Chase", name);
        }
    }

    /// <summary>
    /// Claims the first child of "Slots" not yet named TakenSlot by renaming it, then follows it as
    /// an escort. Returns false when every slot is taken.
    /// </summary>
    private bool GetOfficerSlot(EnemyShipAI targetAI)
    {
        Transform slots = targetAI.transform.Find("Slots");
        Transform falggedSlot=null;
        for (int i = 0; i < slots.childCount; ++i)
        {
            var check = slots.GetChild(i);
            if (check.name != TakenKingSlotName)
            {
                falggedSlot = check;
                break;
            }
        }
        if (falggedSlot == null)
        {
            return false;
        }
        falggedSlot.name = TakenKingSlotName;
        MovingTarget = falggedSlot;
        FollowingHigherRank = true;
        forceFindNewTarget = false;
        SetCurrentBehavior("General_Escort", targetAI.name);
        return true;
    }

    /// <summary>
    /// Chases without braking so the ship rams the target. The lock lifts itself after 5 to 10 s
    /// through CancelTargetLock, unless AttackShip cancels that first.
    /// </summary>
    private void PursueTargetShip(Transform target)
    {
        MovingTarget = target;
        agent.autoBraking = false;
        forceFindNewTarget = false;
        Invoke("CancelTargetLock", UnityEngine.Random.Range(5f, 10f));
    }

    /// <summary>
    /// Ends a chase and asks the loop for a new goal, restoring full speed if the ship was
    /// trailing.
    /// </summary>
    void CancelTargetLock()
    {
        MovingTarget = null;
        agent.autoBraking = true;
        forceFindNewTarget = true;
        if (isSlowMoving)
        {
            isSlowMoving = false;
            agent.speed = StartingSpeed;
        }
    }

    /// <summary>
    /// Must run before MovingTarget is replaced. Otherwise the slot keeps its taken name and no
    /// other ship can claim it.
    /// </summary>
    void RemoveFollowOfficeTag()
    {
        if (MovingTarget != null && MovingTarget.name == TakenKingSlotName)
        {
            MovingTarget.name = "Empty";
        }
        FollowingHigherRank = false;
    }

    /// <summary>
    /// If the chased object, or a child collider of it, leaves the trigger, the ship retargets.
    /// Quest carriers keep chasing.
    /// </summary>
    private void OnTriggerExit(Collider other)
    {
        if (!BringingQuestToPlayer)
        {
            if (other.transform == MovingTarget || other.transform.parent == MovingTarget)
            {
                forceFindNewTarget = true;
            }
        }
    }

    public bool forceFindNewTarget;
    private bool islandDestinationReached;

    bool FollowingHigherRank = false;

    /// <summary>
    /// Ships carrying a quest are never fought. Touching the player ends quest delivery. Vorn ships
    /// drop their chase and fight non-Vorn ships; Pirates fight any ship except Vorn, other Pirates
    /// and the player; race ships fight their enemy race. Touching the target island marks arrival
    /// and stops the agent.
    /// </summary>
    void OnCollisionEnter(Collision collision)
    {
        Collider other = collision.collider;
        if (other.tag == "Ship")
        {
            var enemyShipAI = other.GetComponentInParent<EnemyShipAI>();
            if (enemyShipAI != null && enemyShipAI.PreSetEncounter != null)
            {
                return;
            }
            if (enemyShipAI == null)
            {
                BringingQuestToPlayer = false;
            }
            if (ShipRace == Race.Vorn)
            {
                RemoveFollowOfficeTag();
                MovingTarget = null;
                if (enemyShipAI == null)
                {
                }
                else if(enemyShipAI.ShipRace != Race.Vorn)
                {
                    AttackShip(enemyShipAI);
                }
            }
            else if (ShipAI == ShipAIType.Pirate)
            {
                MovingTarget = null;
                if (enemyShipAI == null || enemyShipAI.ShipRace==Race.Vorn || enemyShipAI.ShipAI == ShipAIType.Pirate)
                {
                     ;
                }
                else
                    AttackShip(enemyShipAI);
            }
            else if (ShipAI == ShipAIType.RaceShip || ShipAI == ShipAIType.RaceScout)
            {
                if (enemyShipAI != null && enemyShipAI.ShipRace == ShipRace.GetEnemyRace())
                {
                    AttackShip(enemyShipAI);
                }
            }
        }
        else if (other.tag == "Island")
        {
            var Island = other.GetComponent<IslandHandler>();

            if (Island == IslandTarget)
            {
                islandDestinationReached = true;
                if (agent.isOnNavMesh)
                {
                    agent.Stop();
                }
                if (animator != null)
                {
                    animator.speed = 0f;
                }
            }
        }
    }

    /// <summary>
    /// Resolves a fight at once. A ship carrying a quest wins outright. Otherwise both sides lose 1
    /// to the other's Damage each round until one reaches 0 or below. If both die, a crate is
    /// spawned when the ship is more than 4 units from the origin (squared 16). The winner gains
    /// half the loser's cargo, rounded down and capped. Survivors retarget.
    /// </summary>
    void AttackShip(EnemyShipAI target)
    {
        if (target == null || !target.gameObject.activeSelf || target.currentHealth <= 0)
        {
            //Allready Dead
            return;
        }

        CancelInvoke("CancelTargetLock");
        if (agent.isOnNavMesh)
        {
            agent.Stop();
        }
        if (target.agent.isOnNavMesh)
        {
            target.agent.Stop();
        }
        if (PreSetEncounter != null)
        {
            target.currentHealth = 0;
        }
        else if (target.PreSetEncounter != null)
        {
            currentHealth = 0;
        }
        while (currentHealth > 0 && target.currentHealth > 0)
        {
            target.currentHealth -= UnityEngine.Random.Range(1, Damage+1);
            currentHealth -= UnityEngine.Random.Range(1, target.Damage+1);
        }
        if (target.currentHealth <= 0 && currentHealth <= 0)
        {
            if (transform.localPosition.sqrMagnitude > 16)
            {
                var newCrate = SingletonWithFullInspector<MapGenerator>.Instance.CratePref.Spawn();
                newCrate.transform.SetParent(transform.parent,false);
                newCrate.transform.localPosition = transform.localPosition;
                SingletonWithFullInspector<GameSettings>.Instance.FillCrate(ref newCrate);
            }
        }

        if (target.currentHealth <= 0)
        {
            CurrentResource = Mathf.Min(MaxResource, CurrentResource + target.CurrentResource/2);
            target.DestroyThisShip();
        }
        else
        {
            target.forceFindNewTarget = true;
        }
        if (currentHealth <= 0)
        {
            DestroyThisShip();
        }
        else
        {
            forceFindNewTarget = true;
        }
    }

    /// <summary>
    /// A ship carrying a quest, or a respawning ship while no King exists, is moved, healed and
    /// retargeted rather than removed. Otherwise its static registrations are undone and
    /// MapGenerator.RemoveShip takes it.
    /// </summary>
    public void DestroyThisShip()
    {
        RemoveFollowOfficeTag();
        CreateSmoke();
        // Reads as (RespawnWhenDead and no King) or BringingQuestToPlayer.
        if (RespawnWhenDead && TheKingHandle==null || BringingQuestToPlayer)
        {
            if (BringingQuestToPlayer)
            {
                PutTheShipArountPlayer();
            }
            else
            {
                PutTheShipAway();
            }
            forceFindNewTarget = true;
            currentHealth = MaxHealth;
        }
        else
        {
            if (ShipAI == ShipAIType.Jarl)
            {
                JarlList.Remove(this);
            }
            if (ShipAI == ShipAIType.King)
            {
                KingTargetRace = Race.Troll;
            }
            if (isDedicatedBurning)
            {
                NumberOfBurnVorns--;
            }
            SingletonWithFullInspector<MapGenerator>.Instance.RemoveShip(this);
        }
    }
    
    /// <summary>
    /// Picks a random point on a 10-unit circle around the player in the XZ plane. Toggling the
    /// GameObject makes OnEnable restart the AI at the new position.
    /// </summary>
    public void PutTheShipArountPlayer()
    {
        Vector3 startDel = new Vector3(TeleportDist, 0);
        Vector3 pos = Singleton<PlayerShipHandle>.Instance.transform.position + Quaternion.Euler(0, UnityEngine.Random.Range(0, 360), 0) * startDel;
        gameObject.SetActive(false);
        transform.position = pos;
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Places the ship 40 units from the world origin in the direction from the player toward it,
    /// plus 0–9 on x and z. With the player at (30,0,40) the direction is (-0.6,0,-0.8), so the
    /// base point is (-24,0,-32).
    /// </summary>
    public void PutTheShipAway()
    {
        Vector3 PlayerOffset = (Vector3.zero - Singleton<PlayerShipHandle>.Instance.transform.position).normalized;
        gameObject.SetActive(false);
        transform.position = PlayerOffset*40 + new Vector3(UnityEngine.Random.Range(0, TeleportDist), 0, UnityEngine.Random.Range(0, TeleportDist));
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Plays only while visible. The volume is 0.6 at the player's position, 0.3 at 5 units and 0
    /// at 10 units or more.
    /// </summary>
    void CreateSmoke()
    {
        if (inSight)
        {
            var clone = FightFX.Spawn();
            clone.position = transform.position;
            float Dist = (Singleton<PlayerShipHandle>.Instance.transform.position - transform.position).magnitude;
            float Volume = (1 -(Mathf.Clamp01(Dist/10)))*0.6f;
            SoundManager.PlayMap(ExplodeSound, transform.position, Volume);
        }
    }

    /// <summary>
    /// Effects in this group are spawned only while visible. Heal and pick effects are parented to
    /// the ship so they move with it; the drop effect stays at the world position.
    /// </summary>
    void CreateHealFX()
    {
        if (inSight)
        {
            var clone = HealFX.Spawn();
            clone.SetParent(transform, false);
            IslandTarget.PlaySoundFromIsland(IslandHandler.SoundTypes.Repair);
        }
    }

    void CreateBoardingFX()
    {
        if (inSight)
        {
            var clone = BoardingFX.Spawn();
            clone.SetParent(transform, false);
        }
    }

    void CreateDropFX()
    {
        if (inSight)
        {
            var clone = DropResourceFX.Spawn();
            clone.position = transform.position;
            IslandTarget.PlaySoundFromIsland(IslandHandler.SoundTypes.ResourceDrop);
        }
    }

    void CreatePickFX()
    {
        if (inSight)
        {
            var clone = GetResourceFX.Spawn();
            clone.SetParent(transform, false);
            clone.localPosition = new Vector3(0.49f, 0, -0.568f);
            IslandTarget.PlaySoundFromIsland(IslandHandler.SoundTypes.ResourceTake);
        }
    }
    /// <summary>
    /// Set by the VisibilityTracker events. It gates effects, chase leading and the loop's wait
    /// times.
    /// </summary>
    public bool inSight { get; private set; }
    
    /// <summary>
    /// Visible ships use good-quality avoidance; unseen ships use none.
    /// </summary>
    void HandlePlayerSightEnter()
    {
        inSight = true;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.GoodQualityObstacleAvoidance;
    }

    void HandlePlayerSightExit()
    {
        inSight = false;
        agent.obstacleAvoidanceType = ObstacleAvoidanceType.NoObstacleAvoidance;
    }
}
