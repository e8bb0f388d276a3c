/*
 * Drives the player's boat on the world map. While the game is not paused, LateUpdate turns mouse,
 * touch or keyboard input into a normalized LastDirection, and FixedUpdate pushes the rigidbody
 * that way, scaled by a multiplier that dust boosts raise for a while. Touching a crate collects
 * it. Touching an island or ship locks movement, stops the map, loads and starts an encounter, and
 * shortly after pushes one side away and saves the player position. OnEnable resets lock and boost
 * state and runs any ship destruction requested while the object was inactive.
 */
using UnityEngine;
using System.Collections;
using System.Linq;

public class PlayerShipHandle : Singleton<PlayerShipHandle>
{
	/// <summary>
	/// When true, CheckMovement counts the player as moving even without input, so the map is not
	/// stopped.
	/// </summary>
	public static bool ForceResumeGame = false;
	public static EnemyShipAI CurrentEncounteredShip = null;
	/// <summary>
	/// Seconds after enabling, or after the last encounter, during which island and ship collisions
	/// are ignored.
	/// </summary>
	private const float MinTimeOnSea = 1f;
	/// <summary>
	/// World units that one side is pushed away from the other after an encounter starts.
	/// </summary>
	private const float MoveCollidingShipBy = 0.5f;
	
	public float Speed;
	Rigidbody rigid;
	/// <summary>
	/// Starts at 1 and gains SpeedIncreaseByDust per running boost; with 0.5 per boost, two
	/// overlapping boosts give 2.0.
	/// </summary>
	float CurrentSpeedMultiplier = 1f;
	public ParticleSystem DustEmition;
	public AudioClip DustUseSound;
	public AudioClip CratePickSound;
	
	bool movementLocked = false;
	/// <summary>
	/// Set by DestroyLastContactedShip and acted on only in the next OnEnable.
	/// </summary>
	bool __DestoyLastContactedShip = false;
	/// <summary>
	/// Starts true, so a first check with no input already calls StopMovement and enables slow
	/// motion.
	/// </summary>
	bool WasIMoving = true;
	/// <summary>
	/// Unscaled time, so slow motion does not stretch the grace period.
	/// </summary>
	float EnableTime;
	
	/// <summary>
	/// Number of TriggerBoost coroutines still running; LateUpdate caps it at SpeedIncreaseCount.
	/// </summary>
	int numberOfSpeedInAction = 0;
	Vector3 LastDirection = Vector3.zero;
	public static bool UIHovered;
	
	void Start ()
	{
		rigid = GetComponent<Rigidbody>();
		// Only a save with a stored position restores it and then rechecks the food and resurrect
		// quests from there.
		if(SaveGameManager.pPrefs.HasKey("PlayerPos"))
		{
			var p = transform.GetChild(0);
			p.gameObject.SetActive(false);
			transform.localPosition = SaveGameManager.pPrefs.GetValue<Vector3>("PlayerPos");
			p.gameObject.SetActive(true);
			SingletonWithFullInspector<MapGenerator>.Instance.CheckAndGiveFoodQuest();
			SingletonWithFullInspector<MapGenerator>.Instance.CheckAndGiveResurectQuest();
		}
		CurrentSpeedMultiplier = 1f;
	}
	
	void OnEnable()
	{
		movementLocked = false;
		if(__DestoyLastContactedShip)
		{
			// Delayed so the ship is destroyed after the map has finished becoming active.
			Invoke("DestroyLastContactedShipHelper", 0.05f);
		}
		// Clears lastCollision after 5 s so the same island or ship can trigger an encounter
		// again; OnDisable cancels it.
		Invoke("RemoveLastCollision", 5f);
		EnableTime = Time.unscaledTime;
		CurrentSpeedMultiplier = 1f;
		numberOfSpeedInAction = 0;
		CurrentEncounteredShip = null;
	}
	
	void OnApplicationQuit()
	{
		if(gameObject.activeInHierarchy)
		{
			SaveShipPos();
		}
	}
	
	public void GoingBackToMainMenu()
	{
		if(gameObject.activeInHierarchy)
		{
			SaveShipPos();
		}
	}
	
	void OnDisable()
	{
		CancelInvoke("RemoveLastCollision");
		// Resets the multiplier and count, because a boost coroutine that never finishes never
		// subtracts its share.
		ForceStopBoost();
	}
	
    GameObject lastCollision;
	void RemoveLastCollision()
	{
		lastCollision = null;
	}
	
	void FixedUpdate()
	{
		if(LastDirection != Vector3.zero)
		{
			MoveToDirection(LastDirection);
		}
	}

	/// <summary>
	/// Mouse wins over touch, and touch over keys. Pointer directions are taken from the screen
	/// centre. Opposite keys cancel: Down sets y to -1, then Up adds 1 to give 0. Diagonals become
	/// unit length, e.g. (1,1) becomes (0.707,0.707).
	/// </summary>
	void CheckMovement()
	{
		if(movementLocked) return;
		bool moving = false;
		if(Input.GetMouseButton(0) && !UIHovered)
		{
			Vector3 point = new Vector3(Screen.width/2, Screen.height/2);
			LastDirection = (Input.mousePosition - point).normalized;
			moving = true;
		}
		else if(Input.touchCount > 0 && !UIHovered)
		{
			Vector3 point = new Vector3(Screen.width/2, Screen.height/2);
			LastDirection = ((Vector3)Input.GetTouch(0).position - point).normalized;
			moving = true;
		}
		else
		{
			Vector3 direction = Vector3.zero;
			if(Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.S))
			{
				direction.y = -1;
			}
			if(Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.W))
			{
				direction.y++;
			}
			if(Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.D))
			{
				direction.x = 1;
			}
			if(Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.A))
			{
				direction.x--;
			}
			LastDirection = direction.normalized;
			if(direction != Vector3.zero)
				moving = true;
		}
		if(ForceResumeGame) moving = true;
		// The map, slow motion and camera zoom change only when the moving state flips, not every
		// frame.
		if(WasIMoving != moving)
		{
			if(moving) SingletonWithFullInspector<MapGenerator>.Instance.StartMovement();
			else SingletonWithFullInspector<MapGenerator>.Instance.StopMovement();

			GetComponent<SlowMoSoundHandle>().GoSlowMo(!moving);

			MapFollowCamera.UseCameraZoom = moving;
			WasIMoving = moving;
		}
	}

	void LateUpdate()
	{
		if(InputControl.GetButtonDown(Controls.buttons.ShipBoost) || Input.GetMouseButtonDown(1))
		{
			// A boost needs at least one dust and fewer running boosts than SpeedIncreaseCount.
			if(SingletonWithFullInspector<PartyManager>.Instance.Dust > 0 && numberOfSpeedInAction < SingletonWithFullInspector<MapGenerator>.Instance.SpeedIncreaseCount)
			{
				StartCoroutine(TriggerBoost());
			}
		}
		if(!PauseMenu.IsPaused) CheckMovement();
	}
	
	/// <summary>
	/// Spends one dust and raises emission to 10 per running boost, e.g. two boosts give 20. It
	/// waits SpeedIncreaseDuration, then removes only its own share, so overlapping boosts end one
	/// at a time.
	/// </summary>
	IEnumerator TriggerBoost()
	{
		SingletonWithFullInspector<PartyManager>.Instance.Dust--;
		SaveGameManager.SetEncounterVariable("dustUsed", false);
		Singleton<UIManager>.Instance.MapUI.HaveFlyingText(-1, ResourceTypes.Dust);
		NGUITools.PlaySound(DustUseSound);
		numberOfSpeedInAction++;
		DustEmition.emissionRate = 10 * numberOfSpeedInAction;
		DustEmition.enableEmission = true;
		CurrentSpeedMultiplier += SingletonWithFullInspector<MapGenerator>.Instance.SpeedIncreaseByDust;
		// Checked after the dust is spent. Human EverGuard ships that have a moving target are
		// told to pick a new one.
		if(SingletonWithFullInspector<PartyManager>.Instance.Dust == SingletonWithFullInspector<GameSettings>.Instance.MaxDustCarryLimit)
		{
			foreach(var i in SingletonWithFullInspector<MapGenerator>.Instance.EnemyShipDict[Race.Human]
				.Where(x=>x.ShipAI == EnemyShipAI.ShipAIType.EverGuard && x.MovingTarget != null))
			{
				i.forceFindNewTarget = true;
			}
		}
		yield return new WaitForSeconds(SingletonWithFullInspector<MapGenerator>.Instance.SpeedIncreaseDuration);
		CurrentSpeedMultiplier -= SingletonWithFullInspector<MapGenerator>.Instance.SpeedIncreaseByDust;
		numberOfSpeedInAction--;
		if(numberOfSpeedInAction > 0) DustEmition.emissionRate = 10 * numberOfSpeedInAction;
		else DustEmition.enableEmission = false;
	}
	
	void ForceStopBoost()
	{
		CurrentSpeedMultiplier = 1;
		numberOfSpeedInAction = 0;
		DustEmition.enableEmission = false;
	}
	
	void OnCollisionEnter(Collision collision)
	{
		// Crates are handled before the lock and grace checks, so they are collected even during
		// an encounter.
		if(collision.gameObject.tag == "Create")
		{
			print("Hit create");
			var create = collision.gameObject.GetComponent<MapCrateHandle>();
			SingletonWithFullInspector<PartyManager>.Instance.AddResource(create.Type, create.Amonth);
			Singleton<UIManager>.Instance.MapUI.HaveFlyingText(create.Amonth, create.Type);
			create.Recycle();
			SaveGameManager.SaveMapCrates();
			NGUITools.PlaySound(CratePickSound);
			return;
		}
		if(lastCollision == collision.gameObject || movementLocked) return;
		// The grace check also restarts EnableTime, so another encounter needs a further
		// MinTimeOnSea seconds.
		if(EnableTime + MinTimeOnSea > Time.unscaledTime) return;
		EnableTime = Time.unscaledTime;
		lastCollision = collision.gameObject;
		// Day is 1-based; with MapTime 250 and OneDayInSeconds 100, 250.5/100 = 2.505 truncates to
		// 2, giving day 3.
		int day = (int)((SingletonWithFullInspector<MapGenerator>.Instance.MapTime + 0.5f)/
				 	SingletonWithFullInspector<MapGenerator>.Instance.OneDayInSeconds) + 1;
		if(collision.gameObject.tag == "Island")
		{
			movementLocked = true;
			SingletonWithFullInspector<MapGenerator>.Instance.StopMovement();
			IslandHandler ih = collision.gameObject.GetComponent<IslandHandler>();
			MapGenerator.CurrentPlayerIsland = ih;
			SingletonWithFullInspector<BackgroundManager>.Instance.CurrentFlora = ih.FloraHere;
			string name = MyExtensions.SplitCamelCase(Enum<FloraTypes>.ToString(ih.FloraHere));
			Singleton<HistoryHandle>.Instance.AddCombatLog(Localization.Format("Day {0} - Landed on {1}"
				                                                              , day, name), true);
            if (ih.Catagory != EncounterCategory.Abandoned)
            {
                SingletonWithFullInspector<AchievementManager>.Instance.AddIslandVisited();
            }
			// A preset encounter comes first, then the island's category, then an adventurer, then
			// a generic island encounter.
			if(ih.PreSetEncounter != null)
			{
				Singleton<EncounterManager>.Instance.LoadFixEncounter(ih.PreSetEncounter);
				ih.RemoveQuestMark();
				SaveGameManager.SaveQuests();
			}
			else if(ih.Catagory != EncounterCategory.NotAssigned)
			{
				Singleton<EncounterManager>.Instance.LoadNewEncounterFromCatagory(ih.Catagory);
			}
			else if(ih.HasAdvanturer)
            {
                Singleton<EncounterManager>.Instance.LoadNewEncounterFromCatagory(EncounterCategory.Adventure_Land);
            }
            else
            {
                Singleton<EncounterManager>.Instance.LoadNewEncounterForIsland();
            }
			Singleton<EncounterManager>.Instance.StartLoadedDialog();
			// After 0.4 s the player is pushed away from the island and the position is saved.
			Invoke("MoveMeBack", 0.4f);
			Singleton<SoundManager>.Instance.MapSoundsTo(false);
			AnalyticsManager.LandedOnIsland(ih);
			Singleton<SteamAchievementsHandle>.Instance.IslandVisited(ih);
		}
		else if(collision.gameObject.tag == "Ship")
		{
			EnemyShipAI ai = collision.gameObject.GetComponent<EnemyShipAI>();
			CurrentEncounteredShip = ai;
			movementLocked = true;
			SingletonWithFullInspector<BackgroundManager>.Instance.CurrentFlora = FloraTypes.ShipBoarding;
			SingletonWithFullInspector<MapGenerator>.Instance.StopMovement();
			SingletonWithFullInspector<AchievementManager>.Instance.AddShipVisited();
			string name = Enum<EncounterCategory>.ToString(ai.ShipEncounterCatagory).Replace("_", " ");
			Singleton<HistoryHandle>.Instance.AddCombatLog(Localization.Format("Day {0} - Boarded {1}"
				                                                               , day, name), true);
			if(ai.PreSetEncounter == null)
			{
				Singleton<EncounterManager>.Instance.LoadNewEncounterFromCatagory(ai.ShipEncounterCatagory);
			}
			else
			{
				print("Loading Preset encounter from ship: "+ai.PreSetEncounter.EncounterName);
				Singleton<EncounterManager>.Instance.LoadFixEncounter(ai.PreSetEncounter);
				ai.RemoveQuestMark();
				SaveGameManager.SaveShips();
			}
			Singleton<EncounterManager>.Instance.StartLoadedDialog();
			SingletonWithFullInspector<AchievementManager>.Instance.ShipEncounteredCount(ai.PrefType);
			ai.HasMetWithPlayer();
			// For ships, the enemy ship is pushed away instead of the player.
			Invoke("MoveTheShipBack", 0.4f);
			SaveGameManager.SaveLastContactedShip(ai);
			Singleton<SoundManager>.Instance.MapSoundsTo(false);
		}
	}
	
	void SaveShipPos()
	{
		SaveGameManager.pPrefs.SetValue("PlayerPos", transform.localPosition);
		SaveGameManager.Save();
	}
	
	/// <summary>
	/// Used after loading, so the restored ship does not trigger an encounter at once and can still
	/// be destroyed later.
	/// </summary>
	public void LoadLastContactedShip(EnemyShipAI AI)
	{
		lastCollision = AI.gameObject;
		CurrentEncounteredShip = AI;
	}
	
	void MoveTheShipBack()
	{
		if(lastCollision != null && lastCollision.transform != null)
		lastCollision.transform.position += (lastCollision.transform.position - transform.position).normalized * MoveCollidingShipBy;
		SaveShipPos();
	}

	void MoveMeBack()
	{
		if(lastCollision != null && lastCollision.transform != null)
		transform.position += (transform.position - lastCollision.transform.position).normalized * MoveCollidingShipBy;
		SaveShipPos();
	}
	
	public void DestroyLastContactedShip()
	{
		__DestoyLastContactedShip = true;
	}
	
	/// <summary>
	/// Clears the request first, so it runs once even when lastCollision is null or has no
	/// EnemyShipAI.
	/// </summary>
	void DestroyLastContactedShipHelper()
	{
		__DestoyLastContactedShip = false;
		if(lastCollision == null) return;
		EnemyShipAI AI = lastCollision.GetComponent<EnemyShipAI>();
		if(AI != null)
		{		
			Singleton<SteamAchievementsHandle>.Instance.VornShipDestoryed(AI.name);
			AI.DestroyThisShip();
		}
	}

	bool isReverse = false;
	/// <summary>
	/// Applies forces to the boat
	/// </summary>
	/// <param name="direction">normalized vector in desired direction</param>
	void MoveToDirection(Vector3 direction)
	{
		float speed = Speed * CurrentSpeedMultiplier;
		// Input y drives world z, so the force lies in the x-z plane.
		rigid.AddForce(direction.x * speed, 0, direction.y * speed);
		// The first child is mirrored through its x scale only when the heading changes sides; x
		// of 0 keeps the current facing.
		if(direction.x < 0)//turn left
		{
			if(!isReverse)
			{
				transform.GetChild(0).localScale = new Vector3(-1,1,1);
				isReverse = true;
			}
		}
		else if(direction.x > 0 && isReverse)//turn right
		{
			transform.GetChild(0).localScale = new Vector3(1,1,1);
			isReverse = false;
		}
	}
}
