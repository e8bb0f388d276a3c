/*
 * Drives one island on the map: which race holds it, its tower or building sprite, and whether it
 * is razed, visited, hosting an adventurer or has docks. Resources passed to DropResources build
 * up in CurrentResource, and enough of them first buy a shipyard, then pay for ships through the
 * BuildShip coroutine. That coroutine queues on BuildingAShipNow, so one island spawns one ship at
 * a time, and it saves the map after each. Effects and sounds play only while the island is
 * visible, and a VisibilityTracker switches the looping 3D audio source on and off. Quest state
 * comes from QuestableObject, and a preset encounter locks the island's race.
 */
using FullInspector;
using Parse;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class IslandHandler : QuestableObject
{
    private const float DotNonSelectedAlpha = 0.2f;
    private const float PathAlpha = 0.7f;

    public bool Razed;
    public FloraTypes FloraHere;

    public Race RaceInside;

    public Race OriginalRace;

    public int index;

    public SpriteRenderer TowerSprite;
    public GameObject CampFire;
    public SpriteRenderer Docs;
    public SpriteRenderer VisitedMark;
    public SpriteRenderer IslandBaseLand;

    public Sprite InnSprite;
    public Sprite AltarSprite;
    public Sprite BazaarSprite;
    public Sprite HumanTower;
    public Sprite DwarfTower;
    public Sprite ElfTower;
    public Sprite ForsakenTower;
    public Sprite GoblinTower;
    public Sprite HollowTower;
    public Sprite OrcTower;
    public VisibilityTracker isVisibleHandle;
    public ParticleSystem[] RazedEmitionList;

    public Transform ConcuerFX;
    public Transform DefendedFX;
    public Transform BuildPortFX;
    public Transform ShipBuildFX;

    static bool ClickedThisTurn;

    /// <summary>
    /// Inn, Bazaar and Altar keep their category through MarkAsVisited; other categories become
    /// Abandoned and later return to NotAssigned.
    /// </summary>
    public EncounterCategory Catagory = EncounterCategory.NotAssigned;
    /// <summary>
    /// Resources saved toward the next shipyard or ship; DropResources both adds to and spends from
    /// it.
    /// </summary>
    public int CurrentResource;

    public AudioSource Source3d;

    public AudioClip Dock_Build;
    public AudioClip Island_Capture;
    public AudioClip Island_Defend;
    public AudioClip Island_Raze;
    public AudioClip Island_Repair;
    public AudioClip Island_ResourceDrop;
    public AudioClip Island_ResourceTake;
    public AudioClip Ship_Build;
    public AudioClip Camp_Fire;

    /// <summary>
    /// Records the human building (1 inn, 2 bazaar, 3 altar, 0 plain tower) so SetToRace(Human) can
    /// restore it after another race held the island.
    /// </summary>
    int HumanState;

    /// <summary>
    /// True while one BuildShip coroutine holds this island's build slot; other BuildShip calls on
    /// the same island wait for it.
    /// </summary>
    public bool BuildingAShipNow;

    UI2DSprite _iconInside;

    /// <summary>
    /// An island can't be conquered while it has a preset encounter, a shipyard, a quest tag or the
    /// altar category.
    /// </summary>
    public bool NonConcurable
    {
        get
        {
            return (PreSetEncounter != null
                || HasShipYard
                || !String.IsNullOrEmpty(QuestTag)
                || Catagory == EncounterCategory.Altar);
        }
    }

    public string QuestTag { get; set; }

    public bool HasShipYard { get; private set; }

    /// <summary>
    /// Reads the camp fire's active state, which SetAdvanturerHere toggles.
    /// </summary>
    public bool HasAdvanturer
    {
        get
        {
            return CampFire.gameObject.activeSelf;
        }
    }

    /// <summary>
    /// True while the island is still held by the race it started with.
    /// </summary>
    public bool isHomeLand
    {
        get
        {
            // An island whose OriginalRace is Human never counts as a homeland.
            return OriginalRace != Race.Human && RaceInside == OriginalRace;
        }
    }

    /// <summary>
    /// Camp fire and docks start hidden; SetAdvanturerHere and CreateDocs reveal them.
    /// </summary>
    void Awake()
    {
        if (CampFire != null)
            CampFire.gameObject.SetActive(false);

        if (Docs != null)
            Docs.enabled = false;
    }

    /// <summary>
    /// Pirate islands show no tooltip.
    /// </summary>
    void OnMouseEnter()
    {
        if(OriginalRace != Race.Pirate)
            SingletonWithFullInspector<ShipToolTipHandle>.Instance.SetTooltipForIsland(this);
    }

    void OnMouseExit()
    {
        SingletonWithFullInspector<ShipToolTipHandle>.Instance.CloseToolTip(transform);
    }

    /// <summary>
    /// Sets the audio source from the current visibility right away instead of waiting for the next
    /// change event.
    /// </summary>
    void OnEnable()
    {
        isVisibleHandle.VisibilityChanged += HandleVisibilityChanged;
        Source3d.enabled = isVisibleHandle.isVisible;
    }

    void OnDisable()
    {
        isVisibleHandle.VisibilityChanged -= HandleVisibilityChanged;
        // Disabling stops the BuildShip coroutines, so none is building any more.
        BuildingAShipNow = false;

        // An abandoned island's visited mark expires on disable once more than 20 map-time units
        // have passed since MarkAsVisited. Example: visited at 100, disabled at 121 clears it;
        // disabled at 115 keeps it.
        if (Catagory == EncounterCategory.Abandoned && VisitedTime + 20f < SingletonWithFullInspector<MapGenerator>.Instance.MapTime) 
            ClearVisitedMark();
    }

    void HandleVisibilityChanged(bool bValue)
    {
        Source3d.enabled = bValue;
    }

    /// <summary>
    /// Plays only while the base land sprite is visible, with volume falling linearly with distance
    /// to the player ship.
    /// </summary>
    public void PlaySoundFromIsland(SoundTypes clipType)
    {
        if (IslandBaseLand.isVisible)
        {
            AudioClip theClip = null;
            switch (clipType)
            {
                case SoundTypes.DockBuild:
                    theClip = Dock_Build;
                    break;
                case SoundTypes.Capture:
                    theClip = Island_Capture;
                    break;
                case SoundTypes.Defend:
                    theClip = Island_Defend;
                    break;
                case SoundTypes.Raze:
                    theClip = Island_Raze;
                    break;
                case SoundTypes.Repair:
                    theClip = Island_Repair;
                    break;
                case SoundTypes.ResourceDrop:
                    theClip = Island_ResourceDrop;
                    break;
                case SoundTypes.ResourceTake:
                    theClip = Island_ResourceTake;
                    break;
                case SoundTypes.ShipBuild:
                    theClip = Ship_Build;
                    break;
                case SoundTypes.CampFire:
                    theClip = Camp_Fire;
                    break;
            }

            float dist = (Singleton<PlayerShipHandle>.Instance.transform.position - transform.position).magnitude;
            // Example: distance 4 gives volume 0.6; distance 10 or more gives 0.
            float vol = 1 - Mathf.Clamp01(dist / 10);

            SoundManager.PlayMap(theClip, transform.position, vol, 1f);
        }
    }

    /// <summary>
    /// Picks a random altar encounter and attaches a newly spawned quest marker at the island
    /// centre.
    /// </summary>
    public void SetResurectQuest()
    {
        PreSetEncounter = EncounterDatabase.EncounterData[EncounterCategory.Altar].RandomItem();
        SummonedMarker = QuestMarkerPref.Spawn();
        SummonedMarker.SetParent(transform);
        SummonedMarker.localPosition = Vector3.zero;
        Singleton<UIManager>.Instance.MapUI.SetQuestMarker(this);
    }

    /// <summary>
    /// Picks a random inn encounter; no marker object is spawned here, only the map UI marker is
    /// set.
    /// </summary>
    public void SetFoodQuest()
    {
        PreSetEncounter = EncounterDatabase.EncounterData[EncounterCategory.Inn].RandomItem();
       
        Singleton<UIManager>.Instance.MapUI.SetQuestMarker(this);
    }


    public void SetInn()
    {
        SetIcon(InnSprite);
        Catagory = EncounterCategory.Inn;
        HumanState = 1;
    }

    public void SetBazaar()
    {
        SetIcon(BazaarSprite);
        Catagory = EncounterCategory.Bazaar;
        HumanState = 2;
    }

    public void SetAltar()
    {
        // An altar is human-held with a human origin, so isHomeLand is false for it.
        RaceInside = Race.Human;
        OriginalRace = Race.Human;
        SetIcon(AltarSprite);
        Catagory = EncounterCategory.Altar;
        HumanState = 3;
    }

    public void SetToRace(Race race)
    {
        // Islands with a preset encounter keep their race; the change is refused with a warning
        // only.
        if (PreSetEncounter != null)
        {
            Debug.LogWarning("Someone tried to change race of a quest island!!");
        }
        else
        {
            // A Vorn takeover razes the island: emitters and the raze sound start, the category
            // becomes a razed battle, and the visited mark and quest tag are cleared.
            if (race == Race.Vorn)
            {
                Razed = true;
                SetRazed(true);
                Catagory = EncounterCategory.Razed_Battle;
                VisitedMark.enabled = false;
                QuestTag = string.Empty;
            }
            else
            {
                Razed = false;
                SetRazed(false);
                Catagory = EncounterCategory.NotAssigned;
                switch (race)
                {
                    case Race.Dwarf:
                        SetIcon(DwarfTower);
                        break;
                    case Race.Elf:
                        SetIcon(ElfTower);
                        break;
                    case Race.Forsaken:
                        SetIcon(ForsakenTower);
                        break;
                    case Race.Goblin:
                        SetIcon(GoblinTower);
                        break;
                    case Race.Hollow:
                        SetIcon(HollowTower);
                        break;
                    case Race.Orc:
                        SetIcon(OrcTower);
                        break;
                    case Race.Human:
                        // A returning human race restores the building recorded in HumanState, or
                        // the plain human tower if none was set.
                        if (HumanState == 1)
                            SetInn();
                        else if (HumanState == 2)
                            SetBazaar();
                        else if (HumanState == 3)
                            SetAltar();
                        else
                            SetIcon(HumanTower);
                        break;
                    default:
                        break;
                }
                
            }
            RaceInside = race;
        }
    }

    /// <summary>
    /// Turns the razed particle emission on or off and takes or releases the 3D source for the raze
    /// loop. The clip is cleared only if the raze clip is still loaded, so a camp fire clip set
    /// since then is kept.
    /// </summary>
    void SetRazed(bool active)
    {
        foreach (var ps in RazedEmitionList)
        {
            ps.enableEmission = active;
        }

        if (active)
        {
            Source3d.clip = Island_Raze;
            // Playback starts only if the island is visible now.
            if (isVisibleHandle.isVisible)
            {
                Source3d.enabled = true;
                Source3d.Play();
            }
        }
        else if (Source3d.clip == Island_Raze)
        {
            Source3d.clip = null;
        }
    }

    /// <summary>
    /// Adds the resources, then spends them one way. Without a shipyard the island saves up for
    /// one. With a shipyard, a Vorn island builds Jarls until enough exist, then one King, then
    /// ordinary Vorn ships up to the cap. Any other race builds one race ship if it is under its
    /// limit.
    /// </summary>
    public void DropResources(int resources)
    {
        CurrentResource += resources;

        if (HasShipYard)
        {
            if (RaceInside == Race.Vorn)
            {
                // Jarls are built until the map holds NumberOfYarlsNeededForKing of them, at most
                // one per drop.
                if (
                    SingletonWithFullInspector<MapGenerator>.Instance.EnemyShipDict[Race.Vorn]
                    .Where(x => x.ShipAI == EnemyShipAI.ShipAIType.Jarl).Count() <
                    SingletonWithFullInspector<MapGenerator>.Instance.NumberOfYarlsNeededForKing)
                {
                    if (CurrentResource >= SingletonWithFullInspector<MapGenerator>.Instance.ResourceNeededForYarl)
                    {
                        StartCoroutine(BuildShip(2));
                        // The cost is taken at once, although the ship appears later, once the
                        // coroutine holds the build slot.
                        CurrentResource -= SingletonWithFullInspector<MapGenerator>.Instance.ResourceNeededForYarl;
                    }
                }
                else if (SingletonWithFullInspector<MapGenerator>.Instance.EnemyShipDict[Race.Vorn]
                    .Where(x => x.ShipAI == EnemyShipAI.ShipAIType.King).Count() == 0)
                {
                    if (CurrentResource >= SingletonWithFullInspector<MapGenerator>.Instance.ResourceNeededForKing)
                    {
                        StartCoroutine(BuildShip(1));
                        CurrentResource -= SingletonWithFullInspector<MapGenerator>.Instance.ResourceNeededForKing;
                    }
                }
                else
                {
                    // Counts from the current number of Vorn ships, so it queues at most
                    // MaxVornCount minus that number. Example: 5 ships, cap 8, 25 resources, cost
                    // 10 queues two ships and leaves 5.
                    for (int i = SingletonWithFullInspector<MapGenerator>.Instance.EnemyShipDict[Race.Vorn].Count; i < SingletonWithFullInspector<MapGenerator>.Instance.MaxVornCount; i++)
                    {
                        if (CurrentResource >= SingletonWithFullInspector<MapGenerator>.Instance.ResourceNeededForVorn)
                        {
                            CurrentResource -= SingletonWithFullInspector<MapGenerator>.Instance.ResourceNeededForVorn;
                            StartCoroutine(BuildShip(0));
                        }
                        else
                            break;
                    }
                }
            }
            else if (CurrentResource >= SingletonWithFullInspector<MapGenerator>.Instance.ResourceNeededForRaceShip)
            {
                var MaxRaceForThis = SingletonWithFullInspector<MapGenerator>.Instance.MaxNumberOfRaceShips;

                var Number = SingletonWithFullInspector<MapGenerator>.Instance.EnemyShipDict[RaceInside].Where(x => x.ShipAI == EnemyShipAI.ShipAIType.RaceShip).Count();

                int CurrentAlliance = PartyManager.GetAllienceScore(RaceInside);

                int MaxAllowedForRace;

                // A positive alliance raises the cap by ExtraShipPerRaceRep per point, and zero or
                // negative leaves the base cap. Example: base 3, extra 1, alliance 2 gives 5.
                if (CurrentAlliance > 0)
                {
                    MaxAllowedForRace = MaxRaceForThis + SingletonWithFullInspector<MapGenerator>.Instance.ExtraShipPerRaceRep * CurrentAlliance;
                }
                else
                {
                    MaxAllowedForRace = MaxRaceForThis;
                }

                if (Number < MaxAllowedForRace)
                {
                    CurrentResource -= SingletonWithFullInspector<MapGenerator>.Instance.ResourceNeededForRaceShip;
                    StartCoroutine(BuildShip(0));
                }
            }
        }
        else
        {
            // Buying the shipyard takes this drop's resources and saves the map; ships come only
            // from later drops.
            if (CurrentResource >= SingletonWithFullInspector<MapGenerator>.Instance.ResourceNeededForShipYard)
            {
                CurrentResource -= SingletonWithFullInspector<MapGenerator>.Instance.ResourceNeededForShipYard;
                CreateDocs();
                CreateBuildPortFX();
                if (RaceInside == Race.Vorn)
                    MapGenerator.VikingHasShipYard = true;
                SaveGameManager.SaveMap();
            }
        }
    }

    //0 -> normal enemy
    //1 -> king
    //2 -> yarl
    //3 -> scout
    IEnumerator BuildShip(short type)
    {
        // Polls once a second until no other build on this island holds the slot; the flag is per
        // instance, so different islands build in parallel.
        while (BuildingAShipNow)
        {
            yield return new WaitForSeconds(1);
        }

        BuildingAShipNow = true;

        // The effect, sound and 1.35-second delay happen only when visible, so off-screen ships
        // spawn without the wait.
        if (isVisibleHandle.isVisible)
        {
            
            var fx = ShipBuildFX.Spawn();
            fx.transform.position = transform.position + new Vector3(-0.958f, 0, -1.875419f);
            PlaySoundFromIsland(SoundTypes.ShipBuild);
            yield return new WaitForSeconds(1.35f);
        }


        if (type == 1)
            SingletonWithFullInspector<MapGenerator>.Instance.CreateKing(this);
        else if (type == 2)
            SingletonWithFullInspector<MapGenerator>.Instance.CreateYarl(this);
        else if (type == 3)
            SingletonWithFullInspector<MapGenerator>.Instance.CreateScout(this);
        else
            SingletonWithFullInspector<MapGenerator>.Instance.CreateShipFromShipyard(this);

        BuildingAShipNow = false;

        // The map is saved after each finished build.
        SaveGameManager.SaveMap();
    }

    /// <summary>
    /// Scouts skip the resource checks and go straight into the build queue.
    /// </summary>
    public void SummonScoutShip()
    {
        StartCoroutine(BuildShip(3));
    }

    void SetIcon(Sprite sprite)
    {
        TowerSprite.sprite = sprite;
    }

    /// <summary>
    /// Showing or hiding an adventurer also clears an Abandoned visited mark, and the camp fire
    /// clip takes over the 3D source.
    /// </summary>
    public void SetAdvanturerHere(bool isHere)
    {
        CampFire.gameObject.SetActive(isHere);
        ClearVisitedMark();

        if (isHere)
        {
            Source3d.clip = Camp_Fire;
            if (isVisibleHandle.isVisible)
            {
                Source3d.enabled = true;
                Source3d.Play();
            }
        }
        else if (Source3d.clip == Camp_Fire)
        {
            Source3d.clip = null;
        }
    }

    /// <summary>
    /// Destroys only the marker; PreSetEncounter stays set, unlike RemoveQuestMark.
    /// </summary>
    public void ClearQuest()
    {
        if (SummonedMarker != null && SummonedMarker.gameObject != null)
        {
            Destroy(SummonedMarker.gameObject);
        }
    }

    public void CreateDocs()
    {
        Docs.enabled = true;
        HasShipYard = true;
    }

    /// <summary>
    /// Inn, Altar and Bazaar keep their category, and anything else becomes Abandoned. The stored
    /// time feeds the 20-unit expiry checked in OnDisable.
    /// </summary>
    public void MarkAsVisited()
    {
        VisitedMark.enabled = true;

        if (Catagory != EncounterCategory.Inn && Catagory != EncounterCategory.Altar &&
            Catagory != EncounterCategory.Bazaar)
        {
            Catagory = EncounterCategory.Abandoned;
        }

        VisitedTime = SingletonWithFullInspector<MapGenerator>.Instance.MapTime; 
    }

    /// <summary>
    /// Only abandoned islands lose the mark, so inns, bazaars and altars keep their visited look.
    /// </summary>
    void ClearVisitedMark()
    {
        if (Catagory == EncounterCategory.Abandoned)
        {
            VisitedMark.enabled = false;
            Catagory = EncounterCategory.NotAssigned;
        }
        
    }

    public void CreateConcuerFX()
    {
        if (isVisibleHandle.isVisible)
        {
            var fx = ConcuerFX.Spawn();
            fx.transform.position = transform.position;
            PlaySoundFromIsland(SoundTypes.Capture);
        }
    }

    public void CreateDefendFX()
    {
        if (isVisibleHandle.isVisible)
        {
            var fx = DefendedFX.Spawn();
            fx.transform.position = transform.position;
            PlaySoundFromIsland(SoundTypes.Defend);
        }
    }

    void CreateBuildPortFX()
    {
        if (isVisibleHandle.isVisible)
        {
            var fx = BuildPortFX.Spawn();
            fx.transform.position = transform.position;
            PlaySoundFromIsland(SoundTypes.DockBuild);
        }
    }

    /// <summary>
    /// Map time of the last MarkAsVisited; read only while the category is Abandoned.
    /// </summary>
    float VisitedTime;

    public enum SoundTypes
    {
        DockBuild,
        Capture,
        Defend,
        Raze,
        Repair,
        ResourceDrop,
        ResourceTake,
        ShipBuild,
        CampFire
    }
}
