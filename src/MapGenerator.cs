using System;
using FullInspector;
using ManyTools.Extensions;
using ManyTools.Google2u;
using System.Collections;
using UnityEngine;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ManyTools.ObjectPool;
using ManyTools.Singleton;
using ZoneTimeless.Pools;

/// <summary>
/// Map data.
/// </summary>
public class MapGenerator : SingletonWithFullInspector<MapGenerator> {

	#region Fields

	/// <summary>
	/// The number of ships of a single race that exist at any given time.
	/// </summary>
	public int ShipPerRaceCount = 10;

	/// <summary>
	/// The number of scout ships of a single race.
	/// </summary>
	public int ScoutPerRaceCount = 5;

	/// <summary>
	/// Play will spawn a Viking in every this many seconds
	/// </summary>
	public float SummonVikingEveryXSec = 5f;

	public float OneDayInSeconds = 10f;

	/// <summary>
	/// Each Island will receive +1 Rune every this many seconds
	/// </summary>
	public float IslandsResourceInterval = 10f;

	/// <summary>
	/// Shipyards increase the number of Runes -where those Shipyards are- by this number every <see cref="IslandsResourceInterval"/> seconds.
	/// </summary>
	public int ResIncForRaceSYards = 1;
	public int ResIncForRaceSYardsForAlliencePoints = 5;

	/// <summary>
	/// The maximum number of non-Viking ships
	/// </summary>
	public int MaxNumberOfRaceShips = 7;

	/// <summary>
	/// The maximum number of scout ships of a single race
	/// </summary>
	public int MaxNumberOfScouts = 5;

	/// <summary>
	/// The maximum number of Viking ships
	/// </summary>
	public int MaxVornCount = 70;

	/// <summary>
	/// Alliensce Points increase the number of Ships Build by a race
	/// </summary>
	public int ExtraShipPerRaceRep = 2;

	/// <summary>
	/// Scout ships appear after X seconds after the island of that race landed
	/// </summary>
	public float ScoutSummonInterval = 32f;

	/// <summary>
	/// Resources needed for a shipyard to start building a ship.
	/// </summary>
	public int ResourceNeededForRaceShip = 50;

	/// <summary>
	/// Runes needed for a Shipyard to appear.
	/// </summary>
	public int ResourceNeededForShipYard = 100;

	/// <summary>
	/// Resources needed for a shipyard to start building a Vorn.
	/// </summary>
	public int ResourceNeededForVorn = 50;

	/// <summary>
	/// Resources needed for a Jarl to appear.
	/// </summary>
	public int ResourceNeededForYarl = 150;

	/// <summary>
	/// Resources needed for a King to appear.
	/// </summary>
	public int ResourceNeededForKing = 350;

	public int NumberOfYarlsNeededForKing = 5;

	/// <summary>
	/// How many Burning Vorn will a Burned Shipyard Burn.
	/// </summary>
	public int DedicatedBurningVorns = 5;

	// Speed increase
	public float SpeedIncreaseByDust = 0.5f;
	public float SpeedIncreaseDuration = 3f;
	public int SpeedIncreaseCount = 3;

	/// <summary>
	/// How many Stuning Vorn will a Ever Guard held.
	/// </summary>
	public int EverGuardCount = 5;

	/// <summary>
	/// How many boats are given in the finale quest. the "Meeting with the king" quest.
	/// </summary>
	public int BoatCount = 10;

	/// <summary>
	/// How many vorns will come with the companion quest that the player gets halfway through the game.
	/// </summary>
	public int AdvantureShipCount = 7;

	/// <summary>
	/// How many boarder ships do we have
	/// </summary>
	public int PirateCount = 5;

	/// <summary>
	/// The width in in-game units of the playable area of the map.
	/// </summary>
	public const float MapWidth = 40f;

	public float CenterClearance = 25f;

	public int InnPerXIslands = 19;

	private const int IslandCount = 200;

	public float KingdomCenterDistance = 1.2f;

	#region Inspector
	public MeshRenderer BackGround;
	public Dictionary<ShipPrefType, EnemyShipAI> ShipPrefs;
	public Animation PortalSpawnAnim;

	public Transform IslandRoot;
	public Transform EnemyRoot;

	public Dictionary<FloraTypes, List<IslandHandler>> IslandPrefabs;
	public IslandHandler CitidelPref;
	public MapCrateHandle CratePref;
	public int MapSeed;
	public int NumberOfIslandsPerKingdom;
	public float MinDistBetweenIslands;
	public int CloudCount;
	public Transform[] Clouds;

	public Transform RainFX;
	public Transform SnowFX;
	public Transform AshFX;
	#endregion

	public List<IslandHandler> IslandList; // yes this is the list of all islands in tha map, yes, this is confusing
	/// <summary>
	/// EnemyList contains ALL ships, including the player and quest ships. It also holds all their info so no bot needed for certain ships
	/// </summary>
	[HideInInspector]
	public List<EnemyShipAI> EnemyList;

	public Dictionary<Race, List<EnemyShipAI>> EnemyShipDict;
	private GameObject MapRoot;
	private float StartingDelta;
	private float StartingTime;

	private float __lastTime;
	/// <summary>
	/// While the map is open this is the time since OpenMap plus the total from earlier visits.
	/// While closed it stays frozen at StartingDelta. __lastTime only changes when this is read
	/// with the map open.
	/// </summary>
	public float MapTime {
		get {
			if(MapRoot.activeSelf) {
				__lastTime = Time.time - StartingTime + StartingDelta;
				return __lastTime;
			}
			return StartingDelta;
		}
	}

	public static Dictionary<string, string[]> ShipBehaviorTexts = null;

	public static System.Random RandomMap { get; private set; }
	public static IslandHandler CurrentPlayerIsland;
	public static IslandHandler Citidel; //the main citadel island
	public static Vector3 CitidelPos;

	#region saving related
	private bool LoadingSave;

	public static bool VikingHasShipYard;
	public static IslandHandler VikingShipYard;

	public static bool FoodQuestGiven;
	public static bool ResurectQuestGiven;
	#endregion

	private Coroutine ScoutRoutine;

	private List<Pair<ShipPrefType, Vector3>> RaceCenters;
	private int LastIslandCreated;
	#endregion

	protected override void Awake() {
		base.Awake();
		// Turning the root on once lets its children run their startup before the map is hidden.
		MapRoot = transform.GetChild(0).gameObject;
		MapRoot.SetActive(true);
		MapRoot.SetActive(false);
	}

	/// <summary>
	/// A new run draws the map's seed (SaveMap keeps it); a saved run builds the same map from its
	/// seed and puts back what changed on it, the ships and the map time. The ships' tooltip texts are
	/// read once, and the ships' shared state starts afresh.
	/// </summary>
	private void Start() {
		if(ShipBehaviorTexts == null) {
			// "Key,text" lines; a key's lines are the texts the tooltip picks from.
			ShipBehaviorTexts = Resources.Load<TextAsset>("ShipBehaviorTexts").text.Split('\n').Where(x => x.Contains(","))
				.GroupBy(x => x.Substring(0, x.IndexOf(','))).ToDictionary(x => x.Key, x => x.Select(y => y.Substring(y.IndexOf(',') + 1).Trim()).ToArray());
		}
		EnemyShipAI.ResetStatics();
		LoadingSave = SaveGameManager.HasSavedState();
		MapSeed = LoadingSave ? SaveGameManager.GetMapSeed() : UnityEngine.Random.Range(0, int.MaxValue);
		RandomMap = new System.Random(MapSeed);
		GenerateTheMap();
		if(LoadingSave) {
			SaveGameManager.RestoreMap();
			foreach(string ship in SaveGameManager.GetMapShipData()) {
				string[] data = ship.Split('_');
				SummonEnemyShip((ShipPrefType)int.Parse(data[0]), float.Parse(data[4]), float.Parse(data[5])).ApplySave(data);
			}
			SaveGameManager.RestoreShipQuests();
			SaveGameManager.RestoreAlliences();
			StartingDelta = SaveGameManager.GetMapTime();
		} else {
			foreach(IslandHandler docks in IslandList.Where(x => x.HasShipYard).ToList()) {
				for(int i = 0; i < ShipPerRaceCount; i++) {
					CreateRandomShip(GetShipByRace(docks.RaceInside));
				}
			}
		}
	}

	int counter = 0;

	private EnemyShipAI CreateRandomShip(ShipPrefType ShipAI, float MinDist = 10) {
		Vector3 pos = new Vector3(GetRandomRange(MinDist, MapWidth), 0);
		// Both arguments are ints, so the angle is a whole degree from 0 to 359.
		Vector3 newPos = Quaternion.Euler(0, GetRandomRange(0, 360), 0) * pos;
		return SummonEnemyShip(ShipAI, newPos.x, newPos.z);
	}

	private void OnApplicationQuit() {
		SaveMapDataWithTime();
	}

	public void GoingBackToMainMenu() {
		SaveMapDataWithTime();
	}

	private void SaveMapDataWithTime() {
		if(MapRoot.activeSelf) { // we are in the map
			SaveGameManager.SetMapTime(MapTime);
			SaveGameManager.SaveMap();
			// What the party ate, found or burnt at sea is saved with the map.
			SaveGameManager.SaveResources();
			SaveGameManager.ForceSave();
		}
	}

	public void OpenMap() {
		if(MapRoot.activeSelf) {
			return;
		}
		StartingTime = Time.time;
		if(CurrentPlayerIsland != null) {
			CurrentPlayerIsland.MarkAsVisited();
		}
		MapRoot.SetActive(true);
		FXManager.StartSlowMo();
		StartTimers();

		/*
		 *	THIS IS THE PLACE TO PUT AN ENCOUNTER
		 */
		if(!SaveGameManager.IsLoading) {
			CheckAndGiveResurectQuest();
			CheckAndGiveFoodQuest();
			GiveCompanionQuest();
		}
		/*
		 * SO DON'T PUT ANYTHING AFTER THIS
		 */
		foreach(CharMainHandle item in PartyManager.AllParty) {
			item.StartMapCounters();
		}
	}

	public void CloseMap() {
		if(!MapRoot.activeSelf) {
			return;
		}
		// This must run before MapRoot is deactivated. Once MapRoot is inactive, MapTime returns
		// the old StartingDelta and this visit's time would be lost.
		StartingDelta = MapTime;
		SaveGameManager.SetMapTime(__lastTime);
		FXManager.StopSlowMo();
		ShipsMoving = false;
		MapRoot.SetActive(false);
		StopTimers();
		foreach(CharMainHandle item in PartyManager.AllParty) {
			item.StopMapTimers();
		}
	}

	public static int GetCurrentDifficulty() {
		if(SaveGameManager.GetDifficulty() == 0) {
			// The integer part of the progression plus one, clamped to 1–3. For example, 1.6 gives
			// 2. Difficulty setting 0 also caps this at 1 + MaxNumberOfCompanions.
			return Mathf.Min(1 + PartyManager.Instance.MaxNumberOfCompanions,Mathf.Clamp((int)GetVornProgression() + 1, 1, 3));
		}
		return Mathf.Clamp((int)GetVornProgression() + 1, 1, 3);
	}

	/// <summary>
	/// The result rises through stages. It is 0–0.999 before the Viking shipyard, 1–1.25 with it,
	/// and then 1 + Jarls/4 plus up to 0.25 for 1–3 Jarls. With 4 or 5 Jarls it is 2–2.5, with 6
	/// Jarls 2.5–2.999, and with the King 3 plus a share of invasions. After the invasion it is 4.
	/// </summary>
	public static float GetVornProgression() { //float is needed for quest difficulty animation
		if(GameSettings.ForceEncounterFromBuilder) {
			return 0; //force difficulty
		}

		if(SaveGameManager.Data.KingHasInvadedTheCitidel) {
			return 3 + 1; //King has invaded the citadel, the hardest difficulty from this point on.
		}

		if(EnemyShipAI.TheKingHandle != null) {
			return 3f + (float)SaveGameManager.Data.KingInvadeCount / (float)(GameSettings.Instance.NumberOfBeaconsNeeded + 1);
		}

		// Loot is the sum carried by all living Vorn ships plus whatever sits on the Viking
		// shipyard island.
		int totoalVLoot = Instance.EnemyShipDict[Race.Vorn].Sum(x => x.CurrentResource);
		if(VikingShipYard != null) {
			totoalVLoot += VikingShipYard.CurrentResource;
		}
		if(EnemyShipAI.JarlList.Count > 0) {
			int JarlCount = EnemyShipAI.JarlList.Count;
			if(JarlCount >= 4) {
				if(JarlCount == 6) {
					// Capping the loot share at 0.999 keeps each stage just below the next
					// boundary. For example, 3 Jarls with full loot give 1.75 + 0.2498, which
					// stays under 2.
					return 2.5f + Mathf.Min(0.999f, (float)totoalVLoot / (float)Instance.ResourceNeededForKing) * 0.5f;
				}
				return 2f + (JarlCount - 4) * 0.25f + Mathf.Min(0.999f, (float)totoalVLoot / (float)Instance.ResourceNeededForYarl) * 0.25f;
			}
			// For example, 2 Jarls with 75 of 150 loot give 1 + 0.5 + 0.5 * 0.25 = 1.625.
			return 1 + ((float)JarlCount) / 4 + Mathf.Min(0.999f, (float)totoalVLoot / (float)Instance.ResourceNeededForYarl) * 0.25f;
		}
		if(VikingShipYard != null && VikingShipYard.HasShipYard) {
			return (1 + Mathf.Min(0.999f, (float)totoalVLoot / (float)Instance.ResourceNeededForYarl) * 0.25f);
		}

		return Mathf.Min(0.999f, (float)totoalVLoot / (float)Instance.ResourceNeededForShipYard);
	}

	public void CheckAndGiveFoodQuest() {
		// The flag is only set once an inn was found, so a map without inns retries on every
		// check.
		if(!FoodQuestGiven) {
			if(PartyManager.Instance.Food == 0) {
				Vector3 playerPos = Singleton<PlayerShipHandle>.Instance.transform.localPosition;
				IslandHandler FoodIsland = IslandList.Where(x => x.Catagory == EncounterCategory.Inn).MinElement(x => (x.transform.localPosition - playerPos).sqrMagnitude);
				if(FoodIsland == null) {
					Debug.LogWarning("No inns were found on map!");
					return;
				}
				FoodIsland.SetFoodQuest();
				FoodQuestGiven = true;
			}
		}
	}

	public const string AdvantureShipQuestName = "Adventure Ship";

	public void GiveCompanionQuest() {
		if(SaveGameManager.Data.AdvantureQuestGiven) {
			return;
		}

		if(PartyManager.Instance.MaxNumberOfCompanions <= PartyManager.Instance.Companions.Count) {
			return; //we already have max companions
		}

		// First throws if the encounter table has no entry with this name.
		Encounter_Holder Ahoy = EncounterDatabase.EncounterData[EncounterCategory.Adventure_Ship].First(x => x.EncounterName == AdvantureShipQuestName);
		GiveQuestByShip(Ahoy, ShipPrefType.Adventure);
		SaveGameManager.Data.AdvantureQuestGiven = true;
		SaveGameManager.SaveShips();
		SaveGameManager.Save();
		print("Advanture ship is called.");
	}

	public void RemoveFoodQuest() {
		IslandHandler island = IslandList.FirstOrDefault(x => x.PreSetEncounter != null && x.PreSetEncounter.Encounter_Type == EncounterCategory.Inn);
		if(island != null) {
			island.RemoveQuestMark();
		}

		FoodQuestGiven = false;
	}

	public void CheckAndGiveResurectQuest() {
		if(!ResurectQuestGiven) {
			if(PartyManager.Instance.Player1IsDead || PartyManager.Instance.Player2IsDead) {
				Vector3 playerPos = Singleton<PlayerShipHandle>.Instance.transform.localPosition;
				IslandHandler GoodEltarIsland = IslandList.Where(x => x.Catagory == EncounterCategory.Altar).MinElement(x => (x.transform.localPosition - playerPos).sqrMagnitude); ;
				if(GoodEltarIsland == null) {
					Debug.LogWarning("No altars were found on map!");
					return;
				}
				GoodEltarIsland.SetResurectQuest();
				ResurectQuestGiven = true;
			}
		} else {
			// The mark is cleared only when both players are alive again.
			if(!PartyManager.Instance.Player1IsDead && !PartyManager.Instance.Player2IsDead) {
				IslandHandler island = IslandList.FirstOrDefault(x => x.PreSetEncounter != null && x.PreSetEncounter.Encounter_Type == EncounterCategory.Altar);
				if(island != null) {
					island.RemoveQuestMark();
				}

				ResurectQuestGiven = false;
			}
		}
	}

	/// <summary>
	/// This is used when we need a new island for a certine quest or droparea to be brouth to the player.
	/// Done by sending format options for quest/encounter holder, and / or by island tags.
	/// </summary>
	public IslandHandler GetFollowUpIslandForEncounter(Encounter_Holder quest) {
		// Troll stands for "no race required". In that case razed islands are filtered out
		// instead.
		Race raceRequared = Race.Troll; //we are using the troll as the "none" here
		FloraTypes floraRequared = FloraTypes.Other;

		bool HomelandRequared = false;
		bool RequarementIgnore = false;
		foreach(string req in quest.Requirements) { //Parsing requirements as flags, this happens only once in a while but can be improved format wise.
			string r = req;
			if(r.StartsWith("(")) {
				r = r.Substring(1);
				RequarementIgnore = true;
			}
			if(r.EndsWith(")")) {
				RequarementIgnore = false;
				r = r.Substring(0, r.Length - 1);
			}
			if(RequarementIgnore) {
				continue;
			}
			if(r.StartsWith("m_", true, CultureInfo.CurrentCulture)) { //m for map feature e.g. volcanic, arctic, using the map for flora type
				string[] rParts = r.Split('_');
				// Only the text between the first and second underscore is parsed.
				if(!Enum<FloraTypes>.TryParse(rParts[1], out floraRequared)) {
					Debug.LogError(quest.EncounterName + " has wrong requarement " + r);
				}
			} else if(r.StartsWith("race_", true,CultureInfo.CurrentCulture)) {
				string[] rParts = r.Split('_');
				if(!Enum<Race>.TryParse(rParts[1], out raceRequared)) {
					Debug.LogError(quest.EncounterName + " has wrong requarement " + r);
				}
			} else if(r.Equals("homeland", StringComparison.CurrentCultureIgnoreCase)) {
				HomelandRequared = true;
			} else if(r.Equals("no_homeland", StringComparison.CurrentCultureIgnoreCase)) {
				// This restricts the search to islands whose RaceInside is Human.
				raceRequared = Race.Human;
			} else if(r.StartsWith("Island_", true, CultureInfo.CurrentCulture)) {
				// This drops the seven characters of "Island_". A tagged island is returned at
				// once and its tag cleared, so a tag can be used only once and later requirements
				// are not read.
				string IslandTag = r.Substring(7);
				IslandHandler islandTag = IslandList.FirstOrDefault(x => x.QuestTag == IslandTag);
				if(islandTag == null) {
					Debug.LogError(r + " was given without tagging the island first!");
				} else {
					islandTag.QuestTag = null;
					return islandTag;
				}
			}
		}
		IEnumerable<IslandHandler> potential = IslandList.Where(x => x.PreSetEncounter == null &&
																	 x.Catagory == EncounterCategory.NotAssigned &&
																	 x != CurrentPlayerIsland &&
																	 string.IsNullOrEmpty(x.QuestTag));
		if(raceRequared != Race.Troll) {
			potential = potential.Where(x => x.RaceInside == raceRequared);
		} else {
			potential = potential.Where(x => !x.Razed);
		}

		if(floraRequared != FloraTypes.Other) {
			potential = potential.Where(x => x.FloraHere == floraRequared);
		}
		if(HomelandRequared) {
			potential = potential.Where(x => x.RaceInside == x.OriginalRace && x.OriginalRace != Race.Human);
		}

		Vector3 myPos = Singleton<PlayerShipHandle>.Instance.transform.position;
		// This is compared against squared distance, so the island must be more than 7 units from
		// the player.
		float Min = 49f; //island must be at least this far, this is the fix for the "nothing happens" bug
		IEnumerable<IslandHandler> farAwayFromPlayer = potential.Where(x => (x.transform.position - myPos).sqrMagnitude > Min);
		IslandHandler island = farAwayFromPlayer.MinElement(x => (x.transform.position - myPos).sqrMagnitude);
		if(island == null) {
			// If every candidate is within 7 units, a random candidate is used even if it is
			// close.
			island = potential.RandomItem();
		}
		if(island == null) {
			Debug.Log("We give a quest where non of the islands could meet the requirements");
			island = IslandList.Where(x => x.Razed && x.PreSetEncounter == null).LastOrDefault();
			if(island == null) {
				// Last throws if every island already has a preset encounter.
				island = IslandList.Where(x => x.PreSetEncounter == null).Last();
			}

			if(raceRequared != Race.Troll) {
				// The fallback island is changed to the required race so the quest still fits.
				island.SetToRace(raceRequared);
			}
		}

		return island;
	}

	public void GiveQuestByShip(Encounter_Holder encounter, ShipPrefType shipType) {
		if(GameSettings.ForceEncounterFromBuilder) {
			return;
		}
		Vector3 playerPos = Singleton<PlayerShipHandle>.Instance.transform.localPosition;
		EnemyShipAI vikingWithQuest = EnemyList.Where(x => x.PrefType == shipType && x.PreSetEncounter == null).MinElement(x => (x.transform.position - playerPos).sqrMagnitude);
		if(vikingWithQuest == null) {
			// The ship is spawned far off the map and then moved near the player by the next call.
			vikingWithQuest = SummonEnemyShip(shipType, 2000, 2000);
			vikingWithQuest.PutTheShipArountPlayer();
		}
		vikingWithQuest.BringQuestToThePlayer(encounter, true);
		SaveGameManager.SaveShips();
		print(vikingWithQuest.name + " is on the way to deliver " + encounter.EncounterName);
	}

	public void GiveQuestToShip(Encounter_Holder encounter, ShipPrefType shipType) {
		if(GameSettings.ForceEncounterFromBuilder) {
			return;
		}
		Vector3 playerPos = Singleton<PlayerShipHandle>.Instance.transform.position;
		EnemyShipAI vikingWithQuest = EnemyList.Where(x => x.PrefType == shipType && x.PreSetEncounter == null).MinElement(x => (x.transform.position - playerPos).sqrMagnitude);
		if(vikingWithQuest == null) {
			vikingWithQuest = SummonEnemyShip(shipType, 2000, 2000);
			vikingWithQuest.PutTheShipArountPlayer();
		}
		vikingWithQuest.SetQuest(encounter);
		if(!vikingWithQuest.ClosePlayerScreen()) {
			vikingWithQuest.PutTheShipArountPlayer();
		}
		vikingWithQuest.forceFindNewTarget = true;
		SaveGameManager.SaveShips();
	}

	public void StartTimers() {
		// Stopping first keeps repeated calls from stacking duplicate InvokeRepeating timers.
		StopTimers();
		// The first delay lines ticks up with whole multiples of the interval in map time, so
		// closing and reopening keeps the rhythm. For example, with an interval of 5 and MapTime
		// 12, the first call comes 3 seconds later, at 15.
		InvokeRepeating("SummonVikingFromPortal", SummonVikingEveryXSec - MapTime % SummonVikingEveryXSec, SummonVikingEveryXSec);
		InvokeRepeating("IncreaseResourceOnIslands", IslandsResourceInterval - MapTime % IslandsResourceInterval, IslandsResourceInterval);
		ScoutRoutine = StartCoroutine(SummonScouts());
	}

	public void StopTimers() {
		// This cancels every pending Invoke on this component, including a queued
		// SummonVikingFromPortalPart2.
		CancelInvoke();
		if(ScoutRoutine != null) {
			StopCoroutine(ScoutRoutine);
			ScoutRoutine = null;
		}
	}

	private void LoseFood() {
		if(PartyManager.Instance.Food > 0) {
			PartyManager.Instance.Food--;
		} else {
			// This clamps a negative food value back to zero.
			PartyManager.Instance.Food = 0; //This is a saftey check so we don't get infiniy on the food
		}
		CheckAndGiveFoodQuest();
		// The extra half second shifts day boundaries. For example, MapTime 19.6 with 10-second
		// days gives (int)2.01 + 1 = day 3.
		int Day = (int)((Instance.MapTime + 0.5f) / Instance.OneDayInSeconds) + 1;
		Singleton<HistoryHandle>.Instance.AddCombatLog(Localization.Format("Day {0} - Sailing...", Day));

		if(PartyManager.Instance.Food == 0) {
			Singleton<HistoryHandle>.Instance.AddCombatLog(Localization.Format("Day {0} - Starving...", Day));
		}
	}

	private void SummonVikingFromPortal() {
		// This is map time, so closed-map time does not count toward the wait.
		int waitTime = SaveGameManager.IsOnBoardingGame() ? 30 : 10;
		if(MapTime < waitTime) {
			return; //Vorn wait a bit so the player will have time to see an enemy is summoned into his combat log...
		}
		int Vorns = EnemyShipDict[Race.Vorn].Count();
		if(Vorns >= MaxVornCount) {
			return; //Max Number of ships reached
		}
		PortalSpawnAnim.Play(); //portal start appearing
		// The ship only spawns once the portal animation clip has finished.
		Invoke("SummonVikingFromPortalPart2", PortalSpawnAnim.clip.length);
	}

	private void SummonVikingFromPortalPart2() {
		SummonEnemyShip(ShipPrefType.Vorn, -0.2f, -0.5f);
	}

	private void SummonClouds() {
		Transform parent = new GameObject("Cloud Root").transform;
		parent.SetParent(transform.GetChild(0), false);
		parent.gameObject.isStatic = true;
		for(int i = 0; i < CloudCount; i++) {
			Transform cloud = Clouds[i % Clouds.Length].Spawn();
			cloud.SetParent(parent, false);
			cloud.position = new Vector3(GetRandomRange(-MapWidth, MapWidth), 0, GetRandomRange(-MapWidth, MapWidth));
			cloud.localRotation = Quaternion.Euler(90, 0, 0);
			cloud.gameObject.isStatic = true;
		}
	}

	/// <summary>
	/// Increases the resourc on islands with shipyards.
	/// </summary>
	private void IncreaseResourceOnIslands() {
		foreach(IslandHandler item in IslandList) {
			if(item.Razed) {
				continue;
			}
			// Altars do not grow until the good altar has been requested.
			if(item.Catagory == EncounterCategory.Altar && !ResurectQuestGiven) {
				continue;
			}
			// Non-Vorn shipyards drop a bonus per tick. For example, alliance score 2 gives 1 + 2
			// * 5 = 11. Every other island, including the Vorn shipyard, gains 1.
			if(item.HasShipYard && item.RaceInside != Race.Vorn) {
				int BonuseIncrease = ResIncForRaceSYards;
				int reputation = PartyManager.GetAllienceScore(item.RaceInside);
				if(reputation > 0) {
					BonuseIncrease += reputation * ResIncForRaceSYardsForAlliencePoints;
				}
				item.DropResources(BonuseIncrease);
			} else {
				item.CurrentResource++;
			}
		}
	}

	/// <summary>
	/// Every 32 seconds after a race settles on an island, Ships show up.
	/// </summary>
	private IEnumerator SummonScouts() {
		// This uses the same map-time alignment as StartTimers.
		yield return new WaitForSeconds(ScoutSummonInterval - MapTime % ScoutSummonInterval);

		// The port list is taken once per run of the coroutine. A shipyard that appears later is
		// only included after the timers restart.
		IslandHandler[] RacePorts = IslandList.Where(x => x.HasShipYard && x.RaceInside != Race.Vorn).ToArray();
		while(true) {
			foreach(IslandHandler item in RacePorts) {
				// The cap is counted per race, so several ports of one race share the same
				// MaxNumberOfScouts limit.
				if(EnemyShipDict[item.RaceInside].Count(x => x.ShipAI == EnemyShipAI.ShipAIType.RaceScout) < MaxNumberOfScouts) {
					item.SummonScoutShip();
				}
				yield return new WaitForSeconds(1f);
			}

			// Each port costs one second, so with six ports a round lasts 6 + (32 - 6) = 32
			// seconds.
			yield return new WaitForSeconds(ScoutSummonInterval - 6);
		}
	}

	public void CreateShipFromShipyard(IslandHandler island) {
		SummonEnemyShip(GetShipByRace(island.RaceInside), island.transform.position.x - 0.74f, island.transform.position.z - 0.65f);
	}

	public void CreateYarl(IslandHandler island) {
		SummonEnemyShip(ShipPrefType.Jarl, island.transform.position.x - 0.74f, island.transform.position.z - 0.65f);
	}

	public void CreateKing(IslandHandler island) {
		SummonEnemyShip(ShipPrefType.King, island.transform.position.x - 0.74f, island.transform.position.z - 0.65f);
	}

	public void CreateScout(IslandHandler island) {
		EnemyShipAI scout = SummonEnemyShip(GetShipByRace(island.RaceInside), island.transform.position.x - 0.74f, island.transform.position.z - 0.65f);
		MakeScout(scout);
	}

	private void MakeScout(EnemyShipAI ship) {
		ship.ShipAI = EnemyShipAI.ShipAIType.RaceScout;
		ship.Damage = 2;
		ship.MaxHealth = 6;
		ship.currentHealth = 6;
	}

	private EnemyShipAI SummonEnemyShip(ShipPrefType type, float x, float y) {
		EnemyShipAI targetEnemyShipHandle = ShipPrefs[type].Spawn();
		// The object is deactivated while it is reparented and placed, so its enable logic runs
		// again with the final parent and position.
		targetEnemyShipHandle.gameObject.SetActive(false); //SetActive fix
		targetEnemyShipHandle.transform.SetParent(EnemyRoot, false);
		targetEnemyShipHandle.transform.localPosition = new Vector3(x, 0, y);
		targetEnemyShipHandle.gameObject.SetActive(true);
		// The counter keeps names unique. First3Vorns relies on names to tell ships apart.
		targetEnemyShipHandle.name += "_" + counter++;
		targetEnemyShipHandle.PrefType = type;
		EnemyList.Add(targetEnemyShipHandle);
		// The bucket is chosen by the prefab's ShipRace, not by the type argument.
		EnemyShipDict[targetEnemyShipHandle.ShipRace].Add(targetEnemyShipHandle);

		if(type == ShipPrefType.Vorn && SaveGameManager.Data.First3Vorns.Count < 3) {
			SaveGameManager.Data.First3Vorns.Add(targetEnemyShipHandle.name);
		}

		return targetEnemyShipHandle;
	}

	public static bool ShipsMoving;
	public void StartMovement() {
		if(ShipsMoving) {
			return;
		}
		ShipsMoving = true;
		FXManager.StopSlowMo();
	}

	public void StopMovement() {
		if(!ShipsMoving) {
			return;
		}
		ShipsMoving = false;
		FXManager.StartSlowMo(0.1f);
	}

	public void RemoveShip(EnemyShipAI target) {
		// The ship is removed from both collections before being returned to the pool, so no list
		// keeps a pooled object.
		EnemyList.Remove(target);
		EnemyShipDict[target.ShipRace].Remove(target);
		target.Recycle();
	}

	private void CreateTheCitidel() {
		Citidel = CitidelPref.Spawn();
		Citidel.transform.SetParent(IslandRoot, false);
		Citidel.transform.localPosition = CitidelPos;
		Citidel.transform.localRotation = CitidelPref.transform.localRotation;
		SaveGameManager.Data.CitidelWasFound = true;
	}

	public void GiveCitidelQuest() {
		CreateTheCitidel();
		GiveLastStand(true);
	}

	private bool kingQuestGiven;

	public void KingHasInvadedCitidel() {
		SaveGameManager.Data.KingHasInvadedTheCitidel = true;
		if(kingQuestGiven) {
			return;
		}
		CreateTheCitidel();
		kingQuestGiven = true;
		SaveGameManager.SetEncounterVariable("KingInvaded", false, 1);
		GiveLastStand();

		AnalyticsManager.SendEvent("KingInvaded", "MaxRep",PartyManager.Instance.AllienceChart.Max(x=>x.Value));
	}

	private void GiveLastStand(bool AddRewardList = true) {
		Encounter_Holder darkPitFinal = EncounterDatabase.EncounterData[EncounterCategory.TheLastStand].Where(x => EncounterManager.CheckRequirements(x.Requirements, false)).FirstOrDefault();
		if(darkPitFinal == null) {
			Debug.LogError("Final Stand not found!");
			return;
		}
		Citidel.SetQuest(darkPitFinal);
		SaveGameManager.SaveQuests();
		if(AddRewardList) {
			Singleton<EncounterManager>.Instance.RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Quest,
																								 Localization.Format("{0} quest added!", darkPitFinal.EncounterName.SplitCamelCase())));
		}
	}

	#region Dev Stuff
	[InspectorButton]
	private void DoItAgaim() {
		foreach(IslandHandler item in IslandList) {
			Destroy(item.gameObject);
		}
		IslandList.Clear();
		GenerateTheMap();
	}
	#endregion
	private void GenerateTheMap() {
		// Each kingdom gets a random 2–30 gap and a 30-wide slot, with its center 15 into the
		// slot. dDivider scales the running total to 360 degrees. For example, a total of 240
		// gives 1.5, so a slot spans 45 degrees.
		List<float> raceCenter = new List<float>(6);
		float totalDist = 0;
		for(int i = 0; i < 6; i++) { //look at me, I'm generating a random circle!
			totalDist += GetRandomRange(2f, 30f);
			raceCenter.Add(totalDist + 15);
			totalDist += 30;

		}
		float dDivider = 360f / totalDist;
		Race[] raceOrder = new Race[] {
			Race.Elf, Race.Hollow, Race.Dwarf, Race.Goblin, Race.Forsaken, Race.Orc
		};

		// The int overload returns 0 or 1, so the race order is reversed half the time.
		if(GetRandomRange(0, 2) == 0) {
			raceOrder = raceOrder.Reverse().ToArray();
		}
		//Player must not be too close to a kingdom
		float angleOffSet = GetRandomRange(0f, 360f);

		//We will choose 6 random directions and create a kingdom there

		for(int i = 0; i < 6; i++) {
			CreateKingdom(raceCenter[i] * dDivider + angleOffSet, raceOrder[i]);
		}

		List<FloraTypes> floraTypes = new List<FloraTypes>();
		int FloraOrderCount = -1;
		float dist = CenterClearance;
		int innCount = 0;
		int CurrentIslandCount = IslandList.Count;
		while(dist < TotalDistanceForAllIslandCreation) {
			if(FloraOrderCount < 0) {
				floraTypes.Add(FloraTypes.ArcticIsland);
				floraTypes.Add(FloraTypes.BarrensIsland);
				floraTypes.Add(FloraTypes.ForestIsland);
				floraTypes.Add(FloraTypes.GrasslandIsland);
				floraTypes.Add(FloraTypes.SwampIsland);
				floraTypes.Add(FloraTypes.VolcanicIsland);
				floraTypes.Shuffle(RandomMap);
				FloraOrderCount = 5;
			}
			// The step shrinks as the spiral widens. At 25 it is about 0.81–1.01 and at 120 about
			// 0.08–0.28. It stays positive below 130, so the loop always reaches 120. A rejected
			// spot still advances dist.
			dist += GetRandomRange(1f, 1.2f) - (dist / DistanceDivider);
			Vector3 newPos = GetSpiralOfset(dist);
			IslandHandler newIsland = CreateIsland(newPos, floraTypes[FloraOrderCount--]);
			if(newIsland == null) {
				continue;
			}
			// innCount counts only created islands, so every 19th created island becomes an inn.
			if(innCount % InnPerXIslands == InnPerXIslands - 1) {
				newIsland.SetInn();
			}
			innCount++;
		}

		//One of five islands becomes an altar.
		IslandList.Skip(CurrentIslandCount + 14).Take(5).RandomItem(RandomMap).SetAltar();
		IslandList[CurrentIslandCount + 10].SetBazaar();
		IslandList[CurrentIslandCount + 13].SetBazaar();
		IslandList[CurrentIslandCount + 21].SetBazaar();

		//create the citdel at the same distance the king arrives at it
		do {
			dist += GetRandomRange(1f, 1.2f) - (dist / DistanceDivider);
			CitidelPos = GetSpiralOfset(dist);
		} while(!CheckIfEmptyForIsland(CitidelPos, 7));

		Singleton<SteamAchievementsHandle>.Instance.InnIslands = IslandList.Where(x => x.Catagory == EncounterCategory.Inn).Select(x => x.index).ToList();
	}

	private void CreateKingdom(float regionDegree, Race race) {
		// Kingdom centers sit MapWidth * 1.2 = 48 units from the origin, outside the playable
		// width.
		Vector3 regionCenter = new Vector3(MapWidth * KingdomCenterDistance, 0);
		Vector3 regionCenterQ = Quaternion.Euler(0, regionDegree, 0) * (regionCenter);
		float dist = 2f;
		int currentCount = 0;
		FloraTypes floraType = GetIslandofRace(race);
		int CurrentIslandCount = IslandList.Count;
		// The bound is on spiral distance, not on island count. Rejected spots still advance dist.
		while(dist < NumberOfIslandsPerKingdom) {
			dist += GetRandomRange(1f, 1.2f);
			Vector3 newPos = regionCenterQ + GetSpiralOfset(dist);
			IslandHandler newIsland = CreateIsland(newPos, floraType);
			if(newIsland == null) {
				continue;
			}
			currentCount++;
			newIsland.SetToRace(race);
			newIsland.OriginalRace = race; //for "init back home" quest

		}
		// The first island created in the kingdom gets the docks and the last gets the altar. The
		// bazaar is chosen from the islands between them, so fewer than three islands leave no
		// candidate.
		IslandList[CurrentIslandCount].CreateDocs();
		IslandList.Skip(CurrentIslandCount + 1).Take(currentCount - 2).RandomItem(RandomMap).SetBazaar();
		IslandList.Last().SetAltar();

		//this is for finale encounter
		if(!LoadingSave) {
			if(RaceCenters == null) {
				RaceCenters = new List<Pair<ShipPrefType, Vector3>>();
			}

			RaceCenters.Add(new Pair<ShipPrefType, Vector3>(GetShipByRace(race), regionCenterQ));
		}
		//FX---------------------------------
		Transform FX = null;
		if(floraType == FloraTypes.ArcticIsland) {
			FX = SnowFX;
		} else if(floraType == FloraTypes.ForestIsland) {
			FX = RainFX;
		} else if(floraType == FloraTypes.VolcanicIsland) {
			FX = AshFX;
		}

		if(FX != null) {
			Transform rainFx = FX.Spawn();
			rainFx.gameObject.SetActive(false); //setActive fix
			rainFx.SetParent(transform.GetChild(0), false);
			rainFx.position = regionCenterQ + new Vector3(0, 7.38f, 0);
			rainFx.gameObject.SetActive(true); //setActive fix
			// The weather sound joins the first SlowMoSoundHandle found under this object,
			// including inactive ones.
			GetComponentsInChildren<SlowMoSoundHandle>(true).First().Sources.Add(rainFx.GetComponent<AudioSource>());
		}
	}

	/// <summary>
	/// A rejected position returns null without using up an index, so island names and indices have
	/// no gaps.
	/// </summary>
	private IslandHandler CreateIsland(Vector3 pos, FloraTypes floraHere) {
		if(!CheckIfEmptyForIsland(pos)) {
			return null;
		}
		List<IslandHandler> islandPref = IslandPrefabs[floraHere];
		IslandHandler newIsland = Instantiate(islandPref[GetRandomRange(0, islandPref.Count)]);
		newIsland.transform.SetParent(IslandRoot, false);
		newIsland.index = LastIslandCreated;
		newIsland.name = "Island" + LastIslandCreated;
		LastIslandCreated++;
		newIsland.transform.localPosition = pos;
		IslandList.Add(newIsland);
		newIsland.FloraHere = floraHere;
		return newIsland;
	}

	/// <summary>
	/// Distances are compared squared. -1 means MinDistBetweenIslands is used.
	/// </summary>
	private bool CheckIfEmptyForIsland(Vector3 pos, float OverRideMinDist = -1) {
		float dist = MinDistBetweenIslands * MinDistBetweenIslands;
		if(OverRideMinDist != -1) {
			dist = OverRideMinDist * OverRideMinDist;
		}
		foreach(IslandHandler item in IslandList) {
			Vector3 v = item.transform.localPosition - pos;
			if(v.sqrMagnitude < dist) {
				return false;
			}
		}
		return true;
	}

	private const float circleSpeed = 7.62f;
	private const float circleSize = 0.33f;
	/// <summary>
	/// Mathf.Sin takes radians. The radius grows by 0.33 per unit. For example, distance 10 gives
	/// radius 3.3 at 76.2 radians.
	/// </summary>
	private Vector3 GetSpiralOfset(float Distance) {
		float x = Mathf.Sin(Distance * circleSpeed) * circleSize * Distance;
		float z = Mathf.Cos(Distance * circleSpeed) * circleSize * Distance;
		return new Vector3(x, 0, z);
	}

	private float GetRandomRange(float min, float max) { //This will get a random float number in a given range
		return (float)RandomMap.NextDouble() * (max - min) + min;
	}

	/// <summary>
	/// max is exclusive, so (0, Count) can pick any list index.
	/// </summary>
	private int GetRandomRange(int min, int max) {
		if(min == max) {
			return max;//empty range - returning max.
		}
		return RandomMap.Next(min, max);
	}
	private const float TotalDistanceForAllIslandCreation = 120f;
	private const float DistanceDivider = 130f;

	public static Race GetRaceOfIslandType(FloraTypes island) {
		switch(island) {
			case FloraTypes.ArcticIsland:
				return Race.Forsaken;
			case FloraTypes.ForestIsland:
				return Race.Elf;
			case FloraTypes.SwampIsland:
				return Race.Goblin;
			case FloraTypes.VolcanicIsland:
				return Race.Dwarf;
			case FloraTypes.GrasslandIsland:
				return Race.Hollow;
			case FloraTypes.BarrensIsland:
				return Race.Orc;
		}
		// Any flora not listed falls back to Elf.
		return Race.Elf;
	}

	public static FloraTypes GetIslandofRace(Race race) {
		switch(race) {
			case Race.Forsaken:
				return FloraTypes.ArcticIsland;
			case Race.Elf:
				return FloraTypes.ForestIsland;
			case Race.Goblin:
				return FloraTypes.SwampIsland;
			case Race.Dwarf:
				return FloraTypes.VolcanicIsland;
			case Race.Hollow:
				return FloraTypes.GrasslandIsland;
			case Race.Orc:
				return FloraTypes.BarrensIsland;
		}
		return FloraTypes.ArcticIsland;
	}

	private ShipPrefType GetShipByRace(Race race) {
		switch(race) {
			case Race.Dwarf:
				return ShipPrefType.Dwarf;
			case Race.Elf:
				return ShipPrefType.Elf;
			case Race.Forsaken:
				return ShipPrefType.Forsaken;
			case Race.Goblin:
				return ShipPrefType.Goblin;
			case Race.Hollow:
				return ShipPrefType.Hollow;
			case Race.Orc:
				return ShipPrefType.Orc;
		}
		// Any race without its own ship, such as Vorn, maps to the Vorn ship.
		return ShipPrefType.Vorn;
	}
}
