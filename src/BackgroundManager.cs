/*
 * Picks a battle background prefab for an island setting and flora, loads it asynchronously from
 * Resources under "Maps/", and builds it in the scene with its placed objects and walk particles.
 * LoadMapFromSetting or ForceLoadMap chooses the handle and starts the load through PreLoad. The
 * ShowMap coroutine then waits out the loading clouds, removes the previous map, instantiates the
 * loaded asset and raises LoadingDone. ShowMap relies on PreLoad having set MapResource first.
 * Outside the "Story Builder" scene the choice is written to SaveGameManager data, and enemies,
 * particles and the loading screen are handled too.
 */
using FullInspector;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Collections;
using UnityEngine.SceneManagement;

public class BackgroundManager : SingletonWithFullInspector<BackgroundManager>
{
    public FloraTypes CurrentFlora = FloraTypes.ForestIsland;
    public IslandSettings CurrentSetting = IslandSettings.DontChange;
    /// <summary>
    /// Static access to the singleton's handle, so other code can read or set the chosen map
    /// without going through Instance.
    /// </summary>
    public static BackgroundHandle CurrentMapHandle
    {
        get { return Instance.__CurrentMapHandle; }
        set { Instance.__CurrentMapHandle = value; }
    }
    public string FixedMapName;
    private BackgroundHandle __CurrentMapHandle;
    [InspectorDatabaseEditor]
    public List<BackgroundHandle> BackgroundList;
    private ResourceRequest MapResource;

    public GameObject SummonedMap { get; private set; }
    [InspectorComment("These are not per Background")]
    public ParticleSystem GrassWalkParticle;
    public ParticleSystem StoneWalkParticle;
    public ParticleSystem WoodWalkParticle;
    public ParticleSystem SnowWalkParticle;
    public ParticleSystem SoilWalkParticle;

    /// <summary>
    /// Child particle systems of the spawned walk effect; null whenever no map is shown, which
    /// ShowWalkParticle checks before emitting.
    /// </summary>
    public ParticleSystem[] CurrentParticles;

    /// <summary>
    /// Cleared when ShowMap reloads the enemies; EncounterManager sets it again with each dialog's map.
    /// </summary>
    public bool ReloadCharacters = true;

    void Start()
    {
        // Clears any serialized array so walking emits nothing until CreateParticles runs for a
        // shown map.
        CurrentParticles = null;
    }

    /// <summary>
    /// Raised at the end of ShowMap, after the map, its placed objects and, outside Story Builder,
    /// the enemies are in place.
    /// </summary>
    public static EventManager.EventHandler LoadingDone;

    [InspectorButton][InspectorOrder(0)]
    void SortBackgrounds()
    {
        // OrderBy keeps handles with equal names in their current relative order.
        BackgroundList = BackgroundList.OrderBy(x=> x.Name).ToList();
    }

    public void LoadMapFromSetting(IslandSettings setting, bool forceRefresh = false)
    {
        if (setting == IslandSettings.RandomSetting)
        {
            // The int overload of Random.Range excludes the upper bound, so this yields 0 to 5,
            // cast to the matching setting values.
            var rand = UnityEngine.Random.Range(0, 6);
            setting = (IslandSettings)rand;
        }
        // Candidates narrow from most to least specific: same setting and current flora, then same
        // setting with any flora, then every ShipAdventure handle for settings whose name contains
        // "Ship" or "Boat", and last the whole list with a warning.
        var items = BackgroundList.Where(x => x.IslandSetting == setting);
        var possibleHandles = items.Where(x => x.Flora == CurrentFlora).ToArray();
        if (possibleHandles.Length == 0)
        {
            possibleHandles = items.ToArray();
            if (possibleHandles.Length == 0)
            {
                if (setting.ToString().Contains("Ship") || setting.ToString().Contains("Boat"))
                {
                    possibleHandles = BackgroundList.Where(x => x.IslandSetting == IslandSettings.ShipAdventure).ToArray();
                } 
            }
        }
        if (possibleHandles.Length == 0)
        {
            possibleHandles = BackgroundList.ToArray();
            Debug.LogWarning(setting + " could not be found anywhere, Selecting something random");
        }
        // Stores the resolved setting, so a RandomSetting request is recorded as the value
        // actually drawn.
        CurrentSetting = setting;
        if (Application.loadedLevelName != "Story Builder")
        {
            SaveGameManager.Data.LastLoadedSetting = setting;
        }
        
        // While a save is loading, the saved map name is reused when it is still among the
        // candidates; otherwise a random candidate is taken.
        if (SaveGameManager.IsLoading)
        {
            CurrentMapHandle = possibleHandles.FirstOrDefault(x => x.Name == SaveGameManager.Data.LastLoadedMapName) ?? possibleHandles.RandomItem();
        } else if (possibleHandles.Length == 1)
        {
            CurrentMapHandle = possibleHandles[0];
        } else
        {
            // If any candidate's name is already in the saved SelectedSettings list, the first
            // such one is taken again, so later loads with these candidates keep returning it;
            // only when none is listed is a random one chosen and recorded.
            var usedList = SaveGameManager.Data.SelectedSettings;
            CurrentMapHandle = possibleHandles.FirstOrDefault(x => usedList.Contains(x.Name));
            if (CurrentMapHandle == null)
            {
                CurrentMapHandle = possibleHandles.RandomItem();
                usedList.Add(CurrentMapHandle.Name);
            }
        }
        // Only starts the asset load; the map appears once the caller runs ShowMap.
        PreLoad(CurrentMapHandle.Name);

        if (Application.loadedLevelName != "Story Builder")
        {
            MusicManager.Instance.GoToIsland();
        }
    }

    /// <summary>
    /// Uses the given handle directly, skipping setting and flora matching and the saved lists, and
    /// shows it at once.
    /// </summary>
    public void ForceLoadMap(BackgroundHandle MaptoForce)
    {
        CurrentMapHandle = MaptoForce;
        PreLoad(CurrentMapHandle.Name);
        StartCoroutine(ShowMap());
    }

    private void PreLoad(string MapName)
    {
        // The request is awaited later in ShowMap, so the asset can load while the loading clouds
        // animate.
        MapResource = Resources.LoadAsync("Maps/" + MapName);
        HexManager.Instance.CloseHexesFromBattleMap();
        if (Application.loadedLevelName != "Story Builder")
        {
            SaveGameManager.Data.LastLoadedMapName = MapName;
        }
    }

    /// <summary>
    /// Guards ShowMap against overlapping runs; it is cleared both on the missing-asset path and at
    /// normal completion.
    /// </summary>
    private bool MapCreationInProgress;

    public IEnumerator ShowMap()
    {
        if (MapCreationInProgress)
        {
            Debug.LogError("ShowMap was called again when one was already loading.");
            yield break; 
        }
        MapCreationInProgress = true;
        if (Application.loadedLevelName != "Story Builder")
        {
            UIManager.LoadingScene(true, SummonedMap != null);
        }
        // WaitForSeconds counts scaled time, so multiplying by timeScale makes the real wait equal
        // the animation length: at timeScale 2 and a 1 second animation it waits 2 scaled seconds,
        // which is 1 real second.
        yield return new WaitForSeconds(LoadingCloudHandle.AnimationDuration * Time.timeScale);
        // False keeps CurrentSetting, which LoadMapFromSetting has just set for the new map.
        RemoveMap(false);
        // Resumes once the asynchronous load started in PreLoad has finished.
        yield return MapResource;
        var res = MapResource.asset;

        if (res == null)
        {
            Debug.LogError(CurrentMapHandle.Name + " map could not be found in resources");
            // The clouds are lifted, and the flag is reset so a later call can try again.
            // LoadingDone is not raised in this case.
            if (Application.loadedLevelName != "Story Builder")
            {
                UIManager.LoadingScene(false, true);
            }
            MapCreationInProgress = false;
            yield break;
        }
        SummonedMap = Instantiate(res) as GameObject;

        SummonedMap.transform.localPosition = Vector3.zero;

        if (CurrentMapHandle.InMapObjects != null)
        {
            foreach (var inMapObject in CurrentMapHandle.InMapObjects)
            {
                if (inMapObject.ObjectToPlace == null)
                {
                    continue;
                }
                // Each object is parented without keeping its world position and then moved onto
                // its hex, so it sits on the grid and is destroyed along with the map.
                var summon = inMapObject.ObjectToPlace.Spawn();
                summon.SetParent(SummonedMap.transform, false);
                summon.transform.position = HexManager.Instance.HexList[inMapObject.HexNo].GetPosInCharWorld();
            }
        }
        if (Application.loadedLevelName != "Story Builder")
        {
            CreateParticles();
            // Enemies are rebuilt only once per ReloadCharacters request and never in quick
            // battle; otherwise the ones already summoned stay.
            if (!GameSettings.Instance.QuickBattle && ReloadCharacters)
            {
                ReloadCharacters = false;
                BattleSetter.Instance.RemoveSummonedEnemies();
                BattleSetter.Instance.ShowEnemies();
            }
            UIManager.LoadingScene(false, true);
        }
        if (LoadingDone != null)
        {
            LoadingDone();
        }
        MapCreationInProgress = false;
    }

    /// <summary>
    /// Destroying the map also removes the particles and placed objects parented to it, then
    /// unreferenced assets are freed. With no map shown nothing happens, and CurrentSetting is not
    /// reset either.
    /// </summary>
    public void RemoveMap(bool resetSetting = true)
    {
        if (SummonedMap != null)
        {
            if (resetSetting)
            {
                CurrentSetting = IslandSettings.DontChange;
            }
            Destroy(SummonedMap);
            CurrentParticles = null;
            Resources.UnloadUnusedAssets();
        }
    }

    /// <summary>
    /// Converts text to a setting through Enum&lt;T&gt;.TryParse, logging rather than throwing when
    /// no value matches.
    /// </summary>
    private IslandSettings FindSettingFromString(string setting)
    {
        var islandSetting = IslandSettings.OutdoorConcept1;
        var result =  Enum<IslandSettings>.TryParse(setting, out islandSetting, true);
        if (!result)
        {
            Debug.Log("Could not find IslandSettings " + setting);
        }
        return islandSetting;
    }

    public static FloraTypes GetFloraFromString(string flora)
    {
        var cast = FloraTypes.ForestIsland;
        var result = Enum<FloraTypes>.TryParse(flora, out cast, true);
        if (!result)
        {
            Debug.Log("Could not find FloraTypes " + flora);
        }
        return cast;
    }

    /// <summary>
    /// Emits 8 particles from each current system at the current player's position; does nothing
    /// between maps or when there is no current player.
    /// </summary>
    public static void ShowWalkParticle()
    {
        if (Instance.CurrentParticles != null && TurnManager.CurrentPlayer != null)
        {
            foreach (var particle in Instance.CurrentParticles)
            {
                particle.transform.position = TurnManager.CurrentPlayer.transform.position;
                particle.Emit(8);
            }
        }
    }

    /// <summary>
    /// Chooses the walk effect by the map's SoundType, spawns it and parents its particle systems
    /// to the map, so RemoveMap's destroy takes them too.
    /// </summary>
    private void CreateParticles()
    {
        ParticleSystem prefab = null;
        switch (CurrentMapHandle.SoundType)
        {
            case SoundManager.WalkSoundType.Grass:
            prefab = GrassWalkParticle;
            break;
            case SoundManager.WalkSoundType.Snow:
            prefab = SnowWalkParticle;
            break;
            case SoundManager.WalkSoundType.Soil:
            prefab = SoilWalkParticle;
            break;
            case SoundManager.WalkSoundType.Stone:
            prefab = StoneWalkParticle;
            break;
            case SoundManager.WalkSoundType.Wood:
            prefab =  WoodWalkParticle;
            break;
        }
        var par = prefab.Spawn();
        CurrentParticles = par.GetComponentsInChildren<ParticleSystem>();
        foreach (var currentParticle in CurrentParticles)
        {
            currentParticle.transform.SetParent(SummonedMap.transform, false);
        }
    }
}
