/*
 * Keeps the game's persistent state in two encrypted JSON stores per profile: pPrefs holds the
 * current run (map, team, battle, encounter position) and GlobalPrefs holds data that outlives a
 * run (unlocks, play time, global encounter variables, save version). Awake opens both files,
 * loads EncounterVariables and the SaveData blob, grants first-run unlocks and then runs
 * VersionCheck, which can migrate or wipe the run. Gameplay code calls the many Save* methods to
 * stage values, and the debounced Save writes both files half a second later. On continue,
 * LoadCurrentGame, RestoreMap, RestoreShipQuests, GetSavedCharacters and GetPlayerFlags read the
 * same keys back in matching order.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

using SardonicMe.Perlib;

/// <summary>
/// Handles Save Games
/// each Func within is commented so its easy to see what it does
/// </summary>
public class SaveGameManager : Singleton<SaveGameManager>
{
#region "Save Keys"
//============================================
    const string MapSeed = "MapSeed";
    /// <summary>
    /// Each const below is a key into pPrefs or GlobalPrefs, so renaming a value makes existing
    /// saves lose that entry.
    /// </summary>
    const string PlayerIsland = "PlayerIsland";
    const string EnemyIsland = "EnemyIsland";
    const string IslandVisited = "IslandVisited";
    const string IslandRuined = "IslandRuined";
    const string VornShipYards = "VornShipYards";

    /// <summary>
    /// The trailing numbers are the file's own notes; TeamList actually holds one class number per
    /// party member, living or dead.
    /// </summary>
    const string TeamList = "TeamList";         //1
    const string TeamWeapons= "TeamWeapons";    //3
    const string TeamSkills = "TeamSkills";     //4 - 7
    const string TeamFlags = "TeamFlags";       // All flags
    const string TeamHealth = "TeamHealth";     // All HP
    /// <summary>
    /// Stored per member as TeamTraits plus the member index, e.g. "TeamTraits0", "TeamTraits1".
    /// </summary>
    const string TeamTraits = "TeamTraits";

    public const string Frag = "Fragments";
    public const string Dust = "Dust";
    public const string Rune = "Rune";
    public const string Food = "Food";
    public const string Difficulty = "Difficulty";

    const string EncounterDict = "EncounterDict";
    const string ExternalReward = "ExtReward";
    /// <summary>
    /// Prefix added to an encounter variable's key when it is kept in GlobalPrefs, so "X" becomes
    /// "__GloX" there; VersionCheck also uses it to find such keys in old saves.
    /// </summary>
    const string EncounterGlobalPre = "__Glo";
    const string EncounterRandom = "EncounterRandom";
    const string LeftEncounters = "LeftEncounters";
    const string CharUpgrades = "CharUpgrades";

    const string TotalTimeKey = "TotalPlayTime";
    const string GameTimeKey = "GameTime";

    const string GameState = "GameState";
    const string CurrentEncounterPos = "CurrentEncounterPos";
    const string CurrentEncounterName = "CurrentEncounterName";

    const string Allience = "Allience";
    const string BeaconsActivated = "Beacons";
    public const string PlayerPos = "PlayerPos";
    public const string EnemyShips = "EnemyShips";

    const string ShipQuests = "ShipQuests";
    const string IslandResource = "IslandResource";
    const string IslandEncountersKey = "IslandEncountersKey";
    const string IslandRaces = "IslandRaces";
    const string IslandTags = "IslandTags";

    const string MapDeltaTime = "MapDeltaTime";
    const string EncounterGuys = "EncounterGuys";
    const string LastContacterShip = "LastContacterShip";

    const string GeneralData = "GeneralData";
    const string BattleGuySave = "BattleGuys";
    const string PlayerData = "PlayerData";
    const string TurnOrder = "TurnOrder";

    const string History = "History";

    const string SaveGameVersionKey = "SaveVersion";
    /// <summary>
    /// Compared with the value stored under SaveVersion in VersionCheck and OnLevelWasLoaded; a
    /// mismatch wipes the current run.
    /// </summary>
    const int SaveGameVersion = 13;     //UPDATE THIS WHEN WE CHANGE SAVE GAME FORMAT

    const string RK1 = "<save-key-part-1>";
    const string RK2 = "<save-key-part-2>";

    /// <summary>
    /// Holds one random int written to both the game file and the player file so a game file is
    /// only kept when it belongs with the player file opened beside it.
    /// </summary>
    const string PairCode = "_PairCode";

    /// <summary>
    /// Map crates are saved as three parallel arrays (amount, type, local position) that must stay
    /// in the same order.
    /// </summary>
    const string MapCrateA = "MapCrateA";
    const string MapCrateT = "MapCrateT";
    const string MapCratePos = "MapCratePos";
//============================================
#endregion

    /// <summary>
    /// Mainly for Debugging
    /// Is true when we load a current game
    /// </summary>
    public static bool IsLoading;


    //this gets globally set when we need to check turn order
    public List<CharMainHandle> AllCharactersWithDead;


    /// <summary>
    /// Main Player Prefs Object for the current profile
    /// Stores all map data, difficulty level etc
    /// </summary>
    public static PerlibJson pPrefs;
    
    /// <summary>
    /// Player Prefs for Character Data + PlayerName + Global Stuff
    /// </summary>
    public static PerlibJson GlobalPrefs;


    /// <summary>
    /// Local Dictionary of encounter variables - all encounter variables are saved and loaded from this dictionary
    /// </summary>
    public static Dictionary<string, int> EncounterVariables;

    /// <summary>
    /// Run-wide data serialized as one object under GeneralData on each ForceSave; reset to a fresh
    /// SaveData whenever the run is reset.
    /// </summary>
    public static SaveData Data = null;

    /// <summary>
    /// Folder holding the save files
    /// </summary>
    private static string directory;

    /// <summary>
    /// Profile number used in every file name, e.g. profile 1 gives Save1.savj, Player1.savj and
    /// History1.txt.
    /// </summary>
    private static int currentProfile = 1;

    /// <summary>
    /// True while a debounced save is queued; it stops Save from starting a second coroutine.
    /// </summary>
    private static bool saving;

    /// <summary>
    /// Whole seconds of Time.unscaledTime at the last SaveTime call; play time between that moment
    /// and now has not yet been added to the stores.
    /// </summary>
    private static int LastSavedTime;

    /// <summary>
    /// Password for both JSON stores; it is built from the two constants in a fixed order, so it
    /// has to stay the same for existing files to open.
    /// </summary>
    private string EncKey { get { return RK2 + RK1 + RK2;  } }

    /// <summary>
    /// Order matters: the directory must be set before LoadProfile, and EncounterVariables must be
    /// loaded before GiveDefaults and VersionCheck read or clear it.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        // Saves live in a "Saves" folder under Application.dataPath with a trailing separator so
        // file names can be appended directly.
        directory = Application.dataPath + Path.DirectorySeparatorChar + "Saves" + Path.DirectorySeparatorChar;

        // pPrefs is static, so the profile is opened only once even if another manager instance
        // runs Awake later.
        if (pPrefs == null)
        {
            LoadProfile(currentProfile);
        }

        // Covers a new or empty game file, where the GeneralData lookup in LoadProfile yields no
        // SaveData.
        if (Data == null)
            Data = new SaveData();

        Application.runInBackground = false;
        Application.targetFrameRate = 60;

        LastSavedTime = 0; 

        // Local (per-run) encounter variables are stored as one dictionary under EncounterDict and
        // fall back to an empty dictionary.
        EncounterVariables = pPrefs.GetValue<Dictionary<string, int>>(EncounterDict);
        if (EncounterVariables == null)
        {
            EncounterVariables = new Dictionary<string, int>();
        }
        GiveDefaults();
        VersionCheck();
    }


    /// <summary>
    /// Opens the game file and the player file for a profile, loads the SaveData blob and then
    /// checks that the two files belong together via the pair code.
    /// </summary>
    private void LoadProfile(int Profile)
    {
        //Load main profile
        string name = "Save" + Profile + ".savj";
        FileInfo file = new FileInfo(directory + name);
        pPrefs = new PerlibJson(file);
        pPrefs.FileNameForSteam = name;
        pPrefs.Password = EncKey; //Value doesnt matter as long as it stays consistent
        pPrefs.Open();

        print(file);


        //Load Global profile
        name = "Player" + Profile + ".savj";
        file = new FileInfo(directory + name);
        GlobalPrefs = new PerlibJson(file);       //Game Pref for non game specifc stuff - like character names
        GlobalPrefs.FileNameForSteam = name;
        GlobalPrefs.Password = EncKey; //Value doesnt matter as long as it stays consistent
        GlobalPrefs.Open();


        // Replaces Data with whatever is stored; for a file without GeneralData this can leave
        // Data null until Awake's fallback runs.
        Data = pPrefs.GetValue<SaveData>(GeneralData);


        //Check for PairCode

        if (pPrefs.HasKey(PairCode))
        {
            // A game file whose pair code differs from the player file's, e.g. one copied from
            // another profile, is wiped by ResetCurrentGame, which also issues a new pair code.
            if (pPrefs.GetValue<string>(PairCode, string.Empty) != GlobalPrefs.GetValue<string>(PairCode, string.Empty))
            {
                ResetCurrentGame();
            }
        } else
        {
            // First time the game file is seen without a pair code, a new code is created and
            // written to both files.
            SetNewPairCode();
        }

    }

    /// <summary>
    /// Picks a random int and saves it immediately to both stores so the pair stays consistent even
    /// if the game stops before the next Save.
    /// </summary>
    private void SetNewPairCode()
    {
        int p = UnityEngine.Random.Range(int.MinValue, int.MaxValue);
        pPrefs.SetValue(PairCode, p);
        pPrefs.Save();
        GlobalPrefs.SetValue(PairCode, p);
        GlobalPrefs.Save();
    }
    
    public void LoadCurrentProfile()
    {
        LoadProfile(currentProfile);
    }

    /// <summary>
    /// Swaps both stores for throwaway ones that are emptied on open, then gives a fresh SaveData,
    /// empty local variables and the default unlocks; later saves go to these temporary stores
    /// instead of the profile files.
    /// </summary>
    public void LoadTempProfile()
    {
        pPrefs = new PerlibJson("Temp_Delete");
        pPrefs.Open();
        pPrefs.DeleteAll();

        GlobalPrefs = new PerlibJson("Temp_User_Delete");
        GlobalPrefs.Open();
        GlobalPrefs.DeleteAll();


        Data = new SaveData();
        EncounterVariables = new Dictionary<string, int>();
        GiveDefaults();
    }

    /// <summary>
    /// Three cases: the version is in GlobalPrefs (current layout), only in pPrefs (older layout
    /// that kept global variables in the game file), or nowhere (oldest layout, migrated from the
    /// legacy file).
    /// </summary>
    private void VersionCheck()
    {
        //Version check
        if (GlobalPrefs.HasKey(SaveGameVersionKey))
        {
            // Any stored version other than SaveGameVersion wipes the run; the new version number
            // is written to GlobalPrefs afterward and reaches disk with the next save.
            if (GlobalPrefs.GetValue<int>(SaveGameVersionKey) != SaveGameVersion)
            {
                Debug.LogWarning("Save game versions do not match!");
                //delete data
                ResetCurrentGame();
                GlobalPrefs.SetValue(SaveGameVersionKey, SaveGameVersion);
            }
        }
        else if (pPrefs.HasKey(SaveGameVersionKey)) //Update from 2 to 3
        {
            //Copy new global vars to new file
            GlobalPrefs.SetValue(SaveGameVersionKey, SaveGameVersion);

            // Copies every global encounter variable out of the game file into the player file,
            // keeping any value the player file already has.
            foreach (var item in pPrefs.library)
            {
                if (item.Key.StartsWith(EncounterGlobalPre) && !GlobalPrefs.library.ContainsKey(item.Key))
                {
                    GlobalPrefs.library.Add(item.Key, item.Value);
                }
            }
            GlobalPrefs.Save();

            // The game data itself is only kept when its old version already matches; either way
            // the version key is removed from the game file so this branch runs once.
            if (pPrefs.GetValue<int>(SaveGameVersionKey) != SaveGameVersion)
            {
                ResetCurrentGame();
            }
            pPrefs.DeleteKey(SaveGameVersionKey);
            pPrefs.Save();
        }
        else
        {
            // No version anywhere means an old player file; its integer values are copied into
            // GlobalPrefs before the version is stamped.
            MigrateXmlToJson();
            GlobalPrefs.SetValue(SaveGameVersionKey, SaveGameVersion);
            GlobalPrefs.SetValue(SaveGameVersionKey, SaveGameVersion);
        }

        //Removing feedbac msg
        if (!GlobalPrefs.HasKey("removeFeedbackoff"))
        {
            // One-time cleanup keyed on a marker: the first run that lacks the marker deletes
            // DontShowFeedBack from GlobalPrefs and sets the marker so it never happens again.
            GlobalPrefs.SetValue("removeFeedbackoff", "yes");
            GlobalPrefs.DeleteKey("DontShowFeedBack");
        }

        if (pPrefs.HasKey(ExternalReward))
        {
            // Moves external-reward records from their old pPrefs key into Data, then deletes the
            // old key and saves at once so the move is not repeated.
            Data.ExternalRewardsGiven = pPrefs.GetValue<Dictionary<string, int>>(ExternalReward);
            pPrefs.DeleteKey(ExternalReward);
            ForceSave();
        }
    }
    /// <summary>
    /// Reads the legacy Player{n}.sav store and copies only values that read as ints into
    /// GlobalPrefs.
    /// </summary>
    private void MigrateXmlToJson()
    {
        string name = "Player" + currentProfile + ".sav";
        FileInfo file = new FileInfo(directory + name);
        Perlib xmlPrefs = new Perlib(file);
        xmlPrefs.FileNameForSteam = name;
        if (xmlPrefs.Exists)
        {
            xmlPrefs.Open();
            foreach (var item in xmlPrefs.library)
            {
                try
                {
                    // -42 serves as a "no int" marker, so an entry whose real value is -42 is
                    // skipped like a non-int one.
                    int re = xmlPrefs.GetValue<int>(item.Key, -42);

                    if (re != -42)
                    {
                        GlobalPrefs.SetValue(item.Key, re);
                    }
                }
                catch (Exception) //wasn't int
                {
                }

            }
            GlobalPrefs.Save();
            print("Migrade done global");
        }
    }

    /// <summary>
    /// Runs once per player file: the unlocks are global variables (isGlobal is true), and the
    /// global "DefaultsGiven" flag then keeps them from being granted again.
    /// </summary>
    private void GiveDefaults()
    {
        if (!HasEncounterVariable("DefaultsGiven"))
        {
            SetEncounterVariable("Unlock_Fighter", true);
            SetEncounterVariable("Unlock_Cleric", true);
            SetEncounterVariable("Unlock_Pyromancer", true);
            SetEncounterVariable("Unlock_RiftStalker", true);
            SetEncounterVariable("Unlock_Hunter", true);
            SetEncounterVariable("Unlock_Justicar", true);

            pPrefs.SetValue("DontShowFeedBack", string.Empty);

            SetEncounterVariable("DefaultsGiven", true);
        }
    }

    /// <summary>
    /// Unlocks the first weapon, the first three misc powers and the first trinket for the given
    /// class; First throws if a list is empty.
    /// </summary>
    private void SetDefaults(AnimatedClassType className)
    {
        //Give all weapons
        SetEncounterVariable("Unlock_" + SingletonWithFullInspector<WeaponManager>.Instance.GetWeaponListForClass(className).First().ID, true);

        IEnumerable<string> t = SingletonWithFullInspector<MainClassHolder>.Instance.MainClassList.First(x => x.charClassNew == className).MiscPowers.Take(3).Select(x => x.ID);

        foreach (var item in t)
        {
            SetEncounterVariable("Unlock_" + item, true);
        }
        SetEncounterVariable("Unlock_" + SingletonWithFullInspector<TraitManager>.Instance.GetTrinkletListForClass(className).First().ID, true);
    }
    void OnLevelWasLoaded(int level)
    {
        // On entering the game scene with a matching version and a saved run, IsLoading is raised
        // for three seconds so other code can tell a continued game is loading.
        if (Application.loadedLevelName == "04Game")       //if in game
        {
            if (GlobalPrefs.GetValue<int>(SaveGameVersionKey) == SaveGameVersion && HasSavedState())		//if version is still the same as the app and we have a saved game
            {
                IsLoading = true;

                //when should we say we are done loading?
                Invoke("LoadingShouldBeDone", 3);
            }
        }
    }

    void LoadingShouldBeDone()
    {
        IsLoading = false;
    }

#region "Save and Load"
//===================================================================
    public static void Save()
    {
        
        if (!saving)
        {
            saving = true;
            Instance.StartCoroutine(Instance.saveHelper());
        }
    }

    IEnumerator saveHelper()
    {
        // saving is cleared before the write so a Save call that arrives during ForceSave queues a
        // fresh save instead of being dropped.
        yield return new WaitForSeconds(.5f);
        saving = false;
        SaveTime();         //we want to save time very often - do it when we save the game in case someone had a crash
        ForceSave();
    }

    /// <summary>
    /// Play time and the player file are always written on quit; the game file is written only if a
    /// debounced save was still pending.
    /// </summary>
    void OnApplicationQuit()
    {

        SaveTime();
        GlobalPrefs.Save();
        if (saving)
            ForceSave();
    }

    /// <summary>
    /// Writes the player file and then puts Data into pPrefs under GeneralData before writing the
    /// game file, so Data changes only persist through this path.
    /// </summary>
    public static void ForceSave()
    {

        GlobalPrefs.Save();

        pPrefs.SetValue(GeneralData, Data);
        pPrefs.Save();
    }

    /// <summary>
    /// Adds whole seconds since the last call to both the lifetime total (GlobalPrefs) and the run
    /// time (pPrefs); e.g. LastSavedTime 100 and unscaledTime 160.7 add 60 to each and set
    /// LastSavedTime to 160.
    /// </summary>
    private static void SaveTime()
    {
        int dt = (int)Time.unscaledTime - LastSavedTime;
        
        GlobalPrefs.SetValue(TotalTimeKey, GlobalPrefs.GetValue<int>(TotalTimeKey) + dt);
        //Techincally not global but its stored in here and easier added here
        pPrefs.SetValue(GameTimeKey, pPrefs.GetValue<int>(GameTimeKey) + dt);

        LastSavedTime = (int)Time.unscaledTime;
    }

    public static int TotalPlayTime()
    {
        // Stored total plus the unsaved seconds since the last SaveTime, so the result is current
        // without writing anything.
        return GlobalPrefs.GetValue<int>(TotalTimeKey) + (int)Time.unscaledTime - LastSavedTime;
    }

    public static bool IsOnBoardingGame()
    {
        // 1800 seconds is thirty minutes of total play across all runs.
        return TotalPlayTime() < 1800;
    }

    /// <summary>
    /// Clears everything in the game save
    /// </summary>
    public static void ResetCurrentGame()
    {
        
        pPrefs.DeleteAll();
        // EncounterVariables can still be null when this runs from LoadProfile during Awake, which
        // loads the dictionary only afterward.
        if (EncounterVariables != null)
        {
            EncounterVariables.Clear();
            SaveEncounterLocalDict();
        }
        Data = new SaveData();
        ForceSave();

        string name = History + currentProfile + ".txt";
        FileInfo file = new FileInfo(directory + name);
        Perlib _pPrefs = new Perlib(file);
        _pPrefs.FileNameForSteam = name;
        _pPrefs.Open();
        _pPrefs.DeleteAll();
        _pPrefs.Save();

        Instance.SetNewPairCode();
    }

    /// <summary>
    /// Clears everything in the game save
    /// </summary>
    public static void ResetCurrentProfile()
    {
        pPrefs.DeleteAll();
        pPrefs.Save();
    }

    /// <summary>
    /// Loads the current game and sends us to the proper island, battle, etc based on the save
    /// </summary>
    public static void LoadCurrentGame()
    {
        UIManager.GameState gameState = GetGameState();
        if (gameState == UIManager.GameState.Map)
        {
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
            return;
        }
        string last = pPrefs.GetValue<string>(CurrentEncounterName, string.Empty);
        // The dialog path is stored as text such as "2_1_0" by SaveCurrentDialog; it is read here
        // through GetIntArray and passed on as is.
        int [] pos = pPrefs.GetIntArray(CurrentEncounterPos);
        

        RestoreEnemies(gameState);

        // A saved battle with no restored enemies cannot continue, so the game falls back to the
        // map.
        if (gameState == UIManager.GameState.Battle && SingletonWithFullInspector<BattleSetter>.Instance.Enemies.Count == 0)
        {
            Debug.LogError("Error had problem we load a battle with no enemies!!");
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
            return;
        }

        Singleton<EncounterManager>.Instance.LoadSavedEncounter(last, pos, gameState);
    }

    /// <summary>
    /// Stores the current UI State as an enum
    /// </summary>
    public static void SaveCurrentGameState(UIManager.GameState state)
    {
        pPrefs.SetValue(GameState, state);
        Save();
    }

    /// <summary>
    /// Returns the current Cached UI State
    /// </summary>
    public static UIManager.GameState GetGameState()
    {
        // Defaults to Map when no state was saved, which makes a fresh run open on the map.
        return pPrefs.GetValue<UIManager.GameState>(GameState, UIManager.GameState.Map);
    }


//======================================
    public static void SaveCurrentEncounter()
    {
        if (GameSettings.ForceEncounterFromBuilder)
            return;

        //Saves the current Name of the encounter
        pPrefs.SetValue(CurrentEncounterName, Singleton<EncounterManager>.Instance.CurrentEncounter.EncounterName);

        //No dialog
        pPrefs.DeleteKey(CurrentEncounterPos);

        SaveMap();
    }

    

    //######################################
    //For continuing an encounter we want to find the dialog index and connect that to the saved names
    //######################################


    public static void SaveCurrentDialog()
    {
        if (GameSettings.ForceEncounterFromBuilder)
            return;

        string s = getDialogIndexEncounter();

        if (s == null)
            return;

        SaveResources();
        SaveEncounterRandom();

        pPrefs.SetValue(CurrentEncounterPos, s);
        SaveTeam();
    }

    /// <summary>
    /// Extends the dialog path with the index of the chosen battle choice, e.g. "2_1_0" plus choice
    /// 3 becomes "2_1_0_3", and writes the game file at once rather than through the debounced
    /// Save.
    /// </summary>
    public static void SaveBattleChoice(Choice_Holder battleChoice)
    {
        string s = getDialogIndexEncounter();
        s = s + "_" + Singleton<EncounterManager>.Instance.CurrentDialog.Choices.IndexOf(battleChoice);
        

        pPrefs.SetValue(CurrentEncounterPos, s);
        pPrefs.Save();
    }

    //Calling encounter guy IC
    private static string getDialogIndexEncounter()
    {
        //Main method

        Dialog_Holder current = Singleton<EncounterManager>.Instance.CurrentDialog;
        Encounter_Holder e = Singleton<EncounterManager>.Instance.CurrentEncounter;
        // Clearing the list of followed gotos here makes each full search start fresh; within one
        // search the list is shared by all branches.
        SearchedEncNxts = null;
        for (int i = 0; i < e.Dialogs.Length; i++)
        {
            string str = getDialogIndexDialog(e.Dialogs[i], current, 0);

            if (str != null)
            {
                if (str == "M")
                    return i.ToString();
                return i + "_" + str;
            }
        }

        return null;
    }


    /// <summary>
    /// Goto texts already followed during the current search; a goto seen a second time returns
    /// null, which stops loops between dialogs.
    /// </summary>
    static List<string> SearchedEncNxts;
    //Recursive search
    private static string getDialogIndexDialog(Dialog_Holder current, Dialog_Holder toSearch, int depth)
    {
        // Goto dialogs are replaced by the dialog they point to, so the search walks the real
        // target's choices.
        if (current.MainText.StartsWith("{Goto_", true))  //The lazy mans recursive catch
        {
            if (SearchedEncNxts == null)
            {
                SearchedEncNxts = new List<string>();
            }
            else if (SearchedEncNxts.Contains(current.MainText))
            {
                return null;
            }

            SearchedEncNxts.Add(current.MainText);
            // The resolved dialog is what is compared and searched below, so a goto that resolves
            // to the target counts as a match here.
            current = Singleton<EncounterManager>.Instance.ParseGotoInDailog(current);
        }

        if (current == toSearch)
        {
            return "M";
        }

        if (current.Choices == null || current.Choices.Length == 0)
            return null;

        for (int i = 0; i < current.Choices.Length; i++)
        {
            string str = getDialogIndexChoice(current.Choices[i], toSearch, depth + 1);
            if (str != null)
            {
                return i + "_" + str;
            }
        }
        return null;
    }
    //Recursive search
    private static string getDialogIndexChoice(Choice_Holder current, Dialog_Holder toSearch, int depth)
    {

        if (current.Dialogs == null || current.Dialogs.Length == 0)
            return null;

        for (int i = 0; i < current.Dialogs.Length; i++)
        {
            string str = getDialogIndexDialog(current.Dialogs[i], toSearch, depth + 1);
            if (str != null)
            {
                if (str == "M")
                    return i.ToString();
                return i + "_" + str;
            }
        }
        return null;
    }


//======================================

    public static string GetEncounterDialogIndexString()
    {
        return getDialogIndexEncounter();
    }
//======================================

/// <summary>
/// Sets a variable used in encounters - encounter variables are saved to the local profile (in the save file)
/// bool isGlobal means it is saved and NOT associated with a profile
/// </summary>
/// <param name="key"></param>
/// <param name="isGlobal"></param>
/// <param name="count">How many to add/subtract from key</param>
    public static void SetEncounterVariable(string key, bool isGlobal, int count = 1)
    {
        if (isGlobal)
        {
            string glokey = EncounterGlobalPre + key;
            GlobalPrefs.SetValue(glokey, GlobalPrefs.GetValue<int>(glokey, 0) + count);
            GlobalPrefs.Save();
        }
        else
        {
            if (!EncounterVariables.ContainsKey(key))
            {
                EncounterVariables.Add(key, count);
            }
            else
            {
                EncounterVariables[key] += count;
            }
            SaveEncounterLocalDict();
        }
    }

    public static bool HasEncounterVariable(string key)
    {
        // Checks both scopes, so a key set only globally still counts as present.
        return EncounterVariables.ContainsKey(key) || GlobalPrefs.HasKey(EncounterGlobalPre + key);
    }

    public static void RemoveEncounterVariable(string key)
    {
        // Removes from exactly one scope: the local entry if there is one, otherwise the global
        // key.
        if (EncounterVariables.ContainsKey(key))
        {
            EncounterVariables.Remove(key);
            SaveEncounterLocalDict();
        }
        else
        {
            GlobalPrefs.DeleteKey(EncounterGlobalPre + key);
            GlobalPrefs.Save();
        }
    }

    /// <summary>
    /// The local value wins when a key exists in both scopes; a key found in neither gives 0.
    /// </summary>
    public static int GetVariableCount(string key)
    {
        if (EncounterVariables.ContainsKey(key))
        {
            return EncounterVariables[key];
        } else
        {
            return GlobalPrefs.GetValue<int>(EncounterGlobalPre + key, 0);
        }
    }
    /// <summary>
    /// The dictionary is stored as a whole under EncounterDict on every change.
    /// </summary>
    public static void SaveEncounterLocalDict()
    {
        //Set the save value
        pPrefs.SetValue(EncounterDict, EncounterVariables);
        //Force save
        Save();
    }

    /// <summary>
    /// External rewards are identified by all requirement strings joined without a separator
    /// followed by the rewards string; only the key's presence matters, the stored 0 is never read.
    /// </summary>
    public static bool CheckExternalRewardGiven(ExternalReward reward)
    {
        string key = string.Join(string.Empty, reward.Requirements) + reward.Rewards;
        return Data.ExternalRewardsGiven.ContainsKey(key);
    }
    public static void GiveExternalReward(ExternalReward reward)
    {
        string key = string.Join(string.Empty, reward.Requirements) + reward.Rewards;
        if (!Data.ExternalRewardsGiven.ContainsKey(key))
            Data.ExternalRewardsGiven.Add(key, 0);

        Save();
    }

    public static void RemoveExternal(ExternalReward reward)
    {
        string key = string.Join(string.Empty, reward.Requirements) + reward.Rewards;
        Data.ExternalRewardsGiven.Remove(key);
        Save();
    }

    //For jumping back and forth in edit mode
    public static void SaveLeftEncounters()
    {
    }

    public static string[][] GetLeftEncounters()
    {
        return pPrefs.GetValue<string[][]>(LeftEncounters);
    }

    /// <summary>
    /// Stores each upgrade key once in an array under CharUpgrades; adding a key that is already
    /// there does nothing and does not save.
    /// </summary>
    public static void AddUpgrade(string key)
    {
        string[] last = pPrefs.GetValue<string[]>(CharUpgrades);
        if (last == null)
        {
            last = new string[]{key};
            pPrefs.SetValue(CharUpgrades, last);
            Save();
        } else
        {
            if (!last.Contains(key))
            {
                last = last.Concat(new string[]{key}).ToArray();
                pPrefs.SetValue(CharUpgrades, last);
                Save();
            }
        }


    }

    /// <summary>
    /// Removes every copy of the key and saves only when the key was present.
    /// </summary>
    public static void RemoveUpgrade(string key)
    {
        string[] last = pPrefs.GetValue<string[]>(CharUpgrades);
        if (last != null)
        {
            if (last.Contains(key))
            {
                last = last.Where(x => x!= key).ToArray();

                pPrefs.SetValue(CharUpgrades, last);
                Save();
            }
        }
    }
    /// <summary>
    /// Restores char upgrade rewards
    /// </summary>
    static void RestoreCharUpgrades() //we do this after team so we know the players are done spqwning
    {
        //================================
        string[] upgrades = pPrefs.GetValue<string[]>(CharUpgrades);
        if (upgrades != null)
        {
            foreach (var item in upgrades)
            {
                Singleton<EncounterManager>.Instance.HandleUpgradeReward(item, false);
            }
        }
        Power[] p = SingletonWithFullInspector<PartyManager>.Instance.Player1.Stats.MiscPowers.Concat
            (SingletonWithFullInspector<PartyManager>.Instance.Player2.Stats.MiscPowers).ToArray();

        for (int i = 0; i < Data.Miscupgrades.Length; i++)
        {
            p[i].currentMiscUpgrade = Data.Miscupgrades[i];
        }

    }

    


    /// <summary>
    /// Stores the encounter generator's internal state as bytes so a continued encounter draws the
    /// same random values.
    /// </summary>
    public static void SaveEncounterRandom()
    {
        System.Random r = Singleton<EncounterManager>.Instance.RandomGenerator;
        pPrefs.SetValue(EncounterRandom, r.Save().State);
    }

    /// <summary>
    /// Rebuilds the generator from the stored state, or gives a new SaveableRandom when nothing was
    /// stored.
    /// </summary>
    public static System.Random GetEncounterRandom()
    {
        if (pPrefs.HasKey(EncounterRandom))
        {
            RandomState s = new RandomState(pPrefs.GetValue<byte[]>(EncounterRandom));
            return s.Restore();
        } else
        {
            return new SaveableRandom();
        }
    }



    /// <summary>
    /// Saves all enemies - for continuing a game
    /// </summary>
    public static void SaveEnemies()
    {
        CharMainHandle [] chars = Singleton<TurnManager>.Instance.AllCharacters.Except(PartyManager.AllPartyWithDead).ToArray();
        List<CharMainHandle> n = SingletonWithFullInspector<BattleSetter>.Instance.Neturals;
        List<EnemyHolder> ehs = new List<EnemyHolder>(chars.Length + n.Count);

        foreach (var item in chars)
        {
            EnemyHolder dc = new EnemyHolder();
            dc.type = item.Stats.ClassAsString;
            dc.charSide = (int)item.SaveData.CharSide;
            dc.Hex = item.CurrentHex.Index;
            dc.isReverse = item.SaveData.ReverseDirection;
            dc.faceIndex = item.FaceIndex;
            ehs.Add(dc);

            Animator animtor = item.GetComponentInChildren<Animator>();
            if (animtor != null && !animtor.enabled)
            {
                // Any non-null value marks a character whose Animator was disabled; RestoreEnemies
                // only tests for null.
                dc.frozen = "yp";
            }
        }
        foreach (var item in n)
        {
            EnemyHolder dc = new EnemyHolder();
            dc.type = item.Stats.ClassAsString;
            dc.charSide = 2;
            dc.Hex = item.CurrentHex.Index;
            dc.isReverse = item.SaveData.ReverseDirection;
            dc.faceIndex = item.FaceIndex;
            ehs.Add(dc);

            Animator animtor = item.GetComponentInChildren<Animator>();
            if (animtor != null && !animtor.enabled)
            {
                dc.frozen = "yp";
            }
        }
        pPrefs.SetValue(EncounterGuys, ehs);
        Save();
    }

    public static void RemoveEnemies()
    {
        pPrefs.DeleteKey(EncounterGuys);

    }


    /// <summary>
    /// Respawns saved enemies on their hexes, rebuilds AllCharactersWithDead, restores each
    /// character's battle data by position and, in Battle state, rebuilds the turn order from
    /// stored indexes.
    /// </summary>
    private static void RestoreEnemies(UIManager.GameState gameState)
    {
        List<EnemyHolder> temp = pPrefs.GetValue<List<EnemyHolder>>(EncounterGuys);
        if (temp != null)
        {
            List<CharMainHandle> e = SingletonWithFullInspector<BattleSetter>.Instance.Enemies;
            ICollection<CharMainHandle> a = Singleton<TurnManager>.Instance.AllCharacters;

            foreach (var item in temp)
            {
                // Entries whose hex index is past the end of the current hex list are skipped with
                // an error.
                if (Singleton<HexManager>.Instance.HexList.Count <= item.Hex)
                {
                    Debug.LogError("Enemy was saved on a non existant hex: " + item.Hex);
                    continue;
                }

                CharMainHandle c = SingletonWithFullInspector<CharacterManager>.Instance.
                    GetCharControllerByString(item.type, CharacterSide.Enemy, 0, item.faceIndex);
                c.TeleportToHex(Singleton<HexManager>.Instance.HexList[item.Hex]);

                // Side 0 marks an enemy type fighting for the player, so it is switched to the
                // player side and run by AI.
                if (item.charSide == 0)
                {
                    c.SaveData.CharSide = CharacterSide.Player;
                    c.AIAlly = true;
                }


                if (item.frozen != null)
                {
                    // Disables every Animator in the character, including ones on inactive
                    // children, to match the frozen state that was saved.
                    foreach (var item2 in c.GetComponentsInChildren<Animator>(true))
                    {
                        item2.enabled = false;
                    }
                }
                e.Add(c);
                // Neutrals (side 2) are kept out of the turn list and go to the neutral list; all
                // restored characters also join the Enemies list.
                if (item.charSide != 2)
                    a.Add(c);
                else
                {
                    SingletonWithFullInspector<BattleSetter>.Instance.Neturals.Add(c);
                }
            }
            
        }
        // Battle data is matched by position, so AllCharactersWithDead must come out with the same
        // members in the same order as when SaveBattleGuys ran; a length mismatch stops the
        // restore before any entry is applied.
        RepopulateAllCharactersWithDead();
        List<CharMainHandle> spawnedChars = Singleton<SaveGameManager>.Instance.AllCharactersWithDead;

        CharMainHandle.CharMainHandleBattleData[] cs = pPrefs.GetValue<CharMainHandle.CharMainHandleBattleData[]>(BattleGuySave); 
        if (cs != null)
        {
            if (cs.Length != spawnedChars.Count)
            {
                Debug.LogError("Loaded BattleGuySave lenght is not correct");
                return;
            }

            for (int i = 0; i < cs.Length; i++)
            {
                spawnedChars[i].RestoreSaveData(cs[i]);
            }
        }

        // The stored numbers are used as indexes into AllCharactersWithDead; any index beyond its
        // end is skipped.
        int[] turnNumbers = pPrefs.GetIntArray(TurnOrder);
        if (gameState == UIManager.GameState.Battle)
        {
            Singleton<TurnManager>.Instance.AllCharacters.Clear();
            foreach (var item in turnNumbers)
            {
                if (spawnedChars.Count <= item)
                    continue;

                Singleton<TurnManager>.Instance.AllCharacters.Add(spawnedChars[item]);
            }
        }
    }
    /// <summary>
    /// Party members, living or dead, come first, followed by the turn-list characters not already
    /// in the party; both SaveBattleGuys and RestoreEnemies rely on this order.
    /// </summary>
    public static void RepopulateAllCharactersWithDead()
    {
        Singleton<SaveGameManager>.Instance.AllCharactersWithDead = PartyManager.AllPartyWithDead.Union(Singleton<TurnManager>.Instance.AllCharacters).ToList();
    }
    public static void SaveBattleGuys()
    {
        pPrefs.SetValue(BattleGuySave, Singleton<SaveGameManager>.Instance.AllCharactersWithDead.Select(x => x.GetSaveData()).ToArray());
        Save();
    }

    public static void SaveTurnOrder()
    {
        // Stores each turn-list character's GetIndex value in turn order; RestoreEnemies reads
        // these back as positions in AllCharactersWithDead.
        pPrefs.SetIntArray(TurnOrder, Singleton<TurnManager>.Instance.AllCharacters.Select(x => x.GetIndex()).ToArray());
        Save();
    }
    /// <summary>
    /// This saves the team for next time
    /// so we can resume a game
    /// </summary>
    public static void SaveTeam()
    {
        if (SingletonWithFullInspector<GameSettings>.Instance.QuickBattle)
            return;
        List<CharMainHandle> team = PartyManager.AllPartyWithDead;

        pPrefs.SetIntArray(TeamList, team.Select(x => (int)x.Stats.charClassNew).ToArray());

        // Weapons are saved as the index of the current weapon's name in the class weapon list,
        // only for the first two members.
        int[] a = new int[2]{
            SingletonWithFullInspector<WeaponManager>.Instance.GetWeaponListForClass(team[0].Stats.charClassNew).IndexOf(x => team[0].CurrentWeapon.WeaponName == x.WeaponName), 
        SingletonWithFullInspector<WeaponManager>.Instance.GetWeaponListForClass(team[1].Stats.charClassNew).IndexOf(x => team[1].CurrentWeapon.WeaponName == x.WeaponName)};


        pPrefs.SetIntArray(TeamWeapons, a);


        //======
        IEnumerable<string> SkillList = SingletonWithFullInspector<PartyManager>.Instance.Player1.Stats.MiscPowers.Take(3).Select(x => x.Name);
        // Six names in all: player 1's first three misc powers, then player 2's first three;
        // GetSavedCharacters reads them back by that position.
        SkillList = SkillList.Concat(SingletonWithFullInspector<PartyManager>.Instance.Player2.Stats.MiscPowers.Take(3).Select(x => x.Name));
        pPrefs.SetValue(TeamSkills, SkillList.ToArray());




        //======

        bool[] flgs = new bool[6] 
        {

          SingletonWithFullInspector<PartyManager>.Instance.Player1IsDead,
          SingletonWithFullInspector<PartyManager>.Instance.Player2IsDead,
          SingletonWithFullInspector<PartyManager>.Instance.HasProtection.ContainsKey(team[0]),
          SingletonWithFullInspector<PartyManager>.Instance.HasProtection.ContainsKey(team[1]),
          team.Count >= 3 && SingletonWithFullInspector<PartyManager>.Instance.HasProtection.ContainsKey(team[2]),
          team.Count >= 4 && SingletonWithFullInspector<PartyManager>.Instance.HasProtection.ContainsKey(team[3])

        };

        pPrefs.SetValue(TeamFlags, flgs);


        //=======
        pPrefs.SetIntArray(TeamHealth, team.Select(x => x.CurrentHealth).ToArray());

        pPrefs.SetValue(Allience, SingletonWithFullInspector<PartyManager>.Instance.AllienceChart);

        //======
        pPrefs.SetValue(BeaconsActivated, SingletonWithFullInspector<PartyManager>.Instance.BeaconsActivated);

        //=========
        for (int i = 0; i < team.Count; i++)
        {
            // A member with no upgrades writes nothing under its TeamTraits key.
            CharMainHandle dat = team[i];
            //=============
            if (dat.CharacterUpgrades.Count > 0)
            {
                string[] ges = dat.CharacterUpgrades.Select(x => x.Name).ToArray();
                pPrefs.SetValue(TeamTraits + i, ges);
            }
        }
        //=============
        pPrefs.SetValue(PlayerData, team.Select(x => x.GetSaveData()).ToArray());

        pPrefs.SetValue("PlayerName1", SingletonWithFullInspector<PartyManager>.Instance.Player1.name);
        pPrefs.SetValue("PlayerName2", SingletonWithFullInspector<PartyManager>.Instance.Player2.name);


        Save();
    }


    /// <summary>
    /// Stages the four party resources in pPrefs without saving; callers such as SaveCurrentDialog
    /// rely on a later Save.
    /// </summary>
    public static void SaveResources()
    {
        pPrefs.SetValue(Frag, SingletonWithFullInspector<PartyManager>.Instance.Frag);
        pPrefs.SetValue(Dust, SingletonWithFullInspector<PartyManager>.Instance.Dust);
        pPrefs.SetValue(Rune, SingletonWithFullInspector<PartyManager>.Instance.Rune);
        pPrefs.SetValue(Food, SingletonWithFullInspector<PartyManager>.Instance.Food);
    }

    /// <summary>
    /// Restores alliance values and activated beacons together and refreshes the alliance display;
    /// returns false when no alliance data was saved.
    /// </summary>
    public static bool RestoreAlliences()
    {
        if (pPrefs.HasKey(Allience))
        {
            SingletonWithFullInspector<PartyManager>.Instance.AllienceChart = pPrefs.GetValue<Dictionary<Race, float>>(Allience);
            SingletonWithFullInspector<PartyManager>.Instance.BeaconsActivated = pPrefs.GetValue<Dictionary<Race, bool>>(SaveGameManager.BeaconsActivated);

            PartyManager.ForceUpdateAllice();
            return true;
        }
        return false;
    }
/// <summary>
/// Sets up player 1/2 and PartyManager based on team load file
/// </summary>
    public static void GetSavedCharacters()
    {
        int[] TeamList = pPrefs.GetIntArray(SaveGameManager.TeamList);
        int[] TeamWeapons = pPrefs.GetIntArray(SaveGameManager.TeamWeapons);
        //==========
        string[] SkillList = pPrefs.GetValue<string[]>(SaveGameManager.TeamSkills);

        BattleSetter.StaticPlayersSpawned = new List<CharMainHandle>(TeamList.Length);
        for (int i = 0; i < TeamList.Length; i++)
        {
            int weaponIndex = 0;
            if (TeamWeapons.Length > i)
            {
                weaponIndex = TeamWeapons[i];
            }

            CharMainHandle p = SingletonWithFullInspector<CharacterManager>.Instance.GetCharControllerByClass(
                (AnimatedClassType)TeamList[i], CharacterSide.Player, weaponIndex);

            BattleSetter.StaticPlayersSpawned.Add(p);
        }

        var player1 = BattleSetter.StaticPlayersSpawned[0];
        var player2 = BattleSetter.StaticPlayersSpawned[1];

        // Both players get their own Stats from GetClone before their misc powers are replaced
        // below.
        player1.Stats = player1.Stats.GetClone();
        player2.Stats = player2.Stats.GetClone();

        Power[] miscs = new Power[3];
        for (int i = 0; i < 3; i++)
        {
            // A saved name with no matching power is replaced by the first power whose name is not
            // in the saved list; e.g. with saved names A, B, X and powers A, B, C, D, slot 2 takes
            // C.
            miscs[i] = player1.Stats.MiscPowers.FirstOrDefault(x => x.Name == SkillList[i]);
            if (miscs[i] == null)
            { //First one we didnt have
                 miscs[i] = player1.Stats.MiscPowers.Where(x => !SkillList.Contains(x.Name)).First();
            }
        }
        player1.Stats.MiscPowers = miscs;



        miscs = new Power[3];


        // Player 2 uses saved names 3 to 5, placed into its slots 0 to 2.
        for (int i = 3; i < 6; i++)
        {
            miscs[i - 3] = player2.Stats.MiscPowers.FirstOrDefault(x => x.Name == SkillList[i]);

            if (miscs[i - 3] == null)
            { //First one we didnt have
                 miscs[i - 3] = player2.Stats.MiscPowers.Where(x => !SkillList.Contains(x.Name)).First();
            }
        }

        player2.Stats.MiscPowers = miscs;

        //=======
        player1.name = pPrefs.GetValue<string>("PlayerName1", "Player1");
        player2.name = pPrefs.GetValue<string>("PlayerName2", "Player2");
    }

    /// <summary>
    /// Applies the six team flags in the layout written by SaveTeam, restores health by position
    /// and then reapplies upgrades and traits.
    /// </summary>
    public static void GetPlayerFlags()
    {
        List<CharMainHandle> team = PartyManager.AllPartyWithDead;
        //Player is dead flags
        bool[] flgs = pPrefs.GetValue<bool[]>(TeamFlags);
        if (flgs[0])
        {
            SingletonWithFullInspector<PartyManager>.Instance.RemoveDeadHero(SingletonWithFullInspector<PartyManager>.Instance.Player1);
        }
        if (flgs[1])
        {
            SingletonWithFullInspector<PartyManager>.Instance.RemoveDeadHero(SingletonWithFullInspector<PartyManager>.Instance.Player2);
        }
        // Player has protection
        if (flgs[2])
        {
            SingletonWithFullInspector<PartyManager>.Instance.HasProtection.Add(team[0], true);
        }
        if (flgs[3])
        {
            SingletonWithFullInspector<PartyManager>.Instance.HasProtection.Add(team[1], true);
        }
        if (flgs[4])
        {
            SingletonWithFullInspector<PartyManager>.Instance.HasProtection.Add(team[2], true);
        }
        if (flgs[5])
        {
            SingletonWithFullInspector<PartyManager>.Instance.HasProtection.Add(team[3], true);
        }

        //=====================
        //Player HP restoric
        int[] hp = pPrefs.GetIntArray(TeamHealth);
        // Health values are matched to team members by position in AllPartyWithDead.
        for (int i = 0; i < hp.Length; i++)
        {
            team[i].CurrentHealth = hp[i];
        }

        //player trait restore
        RestoreCharUpgrades();
        // RestoreCharUpgrades runs first, then RestoreTeamTraits, which adds traits and
        // recalculates max health.
        RestoreTeamTraits();
    }
    /// <summary>
    /// Restores each member's saved battle data by position, then adds every saved trait found by
    /// name in TraitManager, skipping names unknown to TraitManager and ones the member already
    /// has.
    /// </summary>
    public static void RestoreTeamTraits() //we do this after team so we know the players are done spqwning
    {
        List<CharMainHandle> team = PartyManager.AllPartyWithDead;

        IEnumerable<TraitManager.Upgrade> acc = SingletonWithFullInspector<TraitManager>.Instance.AllUpgrades;

        CharMainHandle.CharMainHandleBattleData[] dat = pPrefs.GetValue<CharMainHandle.CharMainHandleBattleData[]>(PlayerData);
        if (dat != null)
        {
            if (dat.Length != team.Count)
            {
                Debug.LogError("Loaded BattleGuySave lenght is not correct");
                return;
            }

            for (int i = 0; i < dat.Length; i++)
            {
                team[i].RestoreSaveData(dat[i]);
            }
        }

        for (int i = 0; i < team.Count; i++)
        {
            CharMainHandle item = team[i];
            string[] traits = pPrefs.GetValue<string[]>(TeamTraits + i);
            if (traits != null)
            {
                foreach (var item2 in traits)
                {
                    var e = acc.FirstOrDefault(x => x.Name == item2);
                    if (e != null)
                    {
                        if (item.CharacterUpgrades.Any(x => x.Name == e.Name))
                            continue;

                        // Each member gets its own clone of the upgrade, and max health is
                        // recalculated after each one added.
                        item.CharacterUpgrades.Add(e.GetClone());
                        item.CalculateMaxHealth();
                    }
                }
            }
        }

        //================================
    }
#endregion

#region "Map"
/// <summary>
/// Saves the state of the Map - Visted islands, encounters on them, and raids on them
/// </summary>
    public static void SaveMap()
    {
        SetMapSeed(SingletonWithFullInspector<MapGenerator>.Instance.MapSeed);


        List<IslandHandler> islands = SingletonWithFullInspector<MapGenerator>.Instance.IslandList;

        if (MapGenerator.CurrentPlayerIsland != null)
        {
            pPrefs.SetValue(PlayerIsland, MapGenerator.CurrentPlayerIsland.index);
        }

        // Only islands whose visited mark is enabled are listed, by their index.
        int[] vis = islands.Where(x => x.VisitedMark.enabled).Select(x => x.index).ToArray();
        
        pPrefs.SetValue(IslandVisited, vis);

        //Setting resources what is race there?
        //===========
        pPrefs.SetIntArray(IslandResource, islands.Select(x => x.CurrentResource).ToArray());
        pPrefs.SetIntArray(IslandRaces, islands.Select(x => (int)x.RaceInside).ToArray());



        // Records islands that are Vorn and have a shipyard so RestoreMap can recreate their
        // docks.
        pPrefs.SetIntArray(VornShipYards, islands.Where(x => x.HasShipYard && x.RaceInside == Race.Vorn).Select(x => x.index).ToArray());

        SaveShips();
        SaveMapCrates();
        Save();
    }

    /// <summary>
    /// Crates are found under EnemyRoot including inactive ones, and their amount, type and local
    /// position are stored as three arrays in the same order.
    /// </summary>
    public static void SaveMapCrates()
    {
        MapCrateHandle[] n = SingletonWithFullInspector<MapGenerator>.Instance.EnemyRoot.GetComponentsInChildren<MapCrateHandle>(true);
        pPrefs.SetIntArray(MapCrateA, n.Select(x => x.Amonth).ToArray());
        pPrefs.SetIntArray(MapCrateT, n.Select(x => (int)x.Type).ToArray());
        pPrefs.SetValue(MapCratePos, n.Select(x => x.transform.localPosition).ToArray());
        Save();
    }
    /// <summary>
    /// Spawns one crate per saved amount under EnemyRoot with its saved position and type; nothing
    /// is spawned when no amounts were saved.
    /// </summary>
    private static void RestoreMapCrates()
    {
        int[] amn = pPrefs.GetIntArray(MapCrateA);
        int[] tp = pPrefs.GetIntArray(MapCrateT);
        Vector3[] pos = pPrefs.GetValue<Vector3[]>(MapCratePos);
        if (amn == null)
            return;
        for (int i = 0; i < amn.Length; i++)
        {
            MapCrateHandle n = SingletonWithFullInspector<MapGenerator>.Instance.CratePref.Spawn();
            n.transform.SetParent(SingletonWithFullInspector<MapGenerator>.Instance.EnemyRoot, false);
            n.transform.localPosition = pos[i];
            n.Amonth = amn[i];
            n.Type = (ResourceTypes)tp[i];
        }
    }
    /// <summary>
    /// Stores every enemy ship's save string, then a list of (ship index, encounter name,
    /// bringing-quest flag) for ships that carry a preset encounter.
    /// </summary>
    public static void SaveShips()
    {
        List<EnemyShipAI> ships = SingletonWithFullInspector<MapGenerator>.Instance.EnemyList;
        pPrefs.SetValue(EnemyShips, ships.Select(x => x.GetSave()).ToArray());

        //Saving current quests/encounters
        EnemyShipAI[] quest = ships.Where(x => x.PreSetEncounter != null).ToArray();

        List<Trio<int, string, bool>> store = new List<Trio<int, string, bool>>();
        for ( int i = 0; i < ships.Count; i++)
        {
            EnemyShipAI item = ships[i];
            if ( item.PreSetEncounter != null)
                store.Add(new Trio<int, string, bool>( i, item.PreSetEncounter.EncounterName, item.BringingQuestToPlayer));
        }
        pPrefs.SetValue(ShipQuests, store.ToArray());
        
    }

    /// <summary>
    /// Saves preset encounters of islands other than altars and inns as (island index, encounter
    /// name, quest race), and every non-empty quest tag as (island index, tag).
    /// </summary>
    public static void SaveQuests()
    {
        List<IslandHandler> islands = SingletonWithFullInspector<MapGenerator>.Instance.IslandList;

        Trio<int, string, Race>[] quest = islands.Where(x => x.PreSetEncounter != null 
            && x.Catagory != EncounterCategory.Altar
            && x.Catagory != EncounterCategory.Inn)
            .Select(x => new Trio<int, string, Race>(x.index, x.PreSetEncounter.EncounterName, x.QuestRace)).ToArray();

        pPrefs.SetValue(IslandEncountersKey, quest);

        Pair<int, string>[] itemQuest = islands.Where(x => !string.IsNullOrEmpty(x.QuestTag))
            .Select(x => new Pair<int, string>(x.index, x.QuestTag)).ToArray();
        pPrefs.SetValue(IslandTags, itemQuest);
    }

    
    public static void SaveLastContactedShip(EnemyShipAI aI)
    {
        // Stored as the ship's position in EnemyList.
        pPrefs.SetValue(LastContacterShip, SingletonWithFullInspector<MapGenerator>.Instance.EnemyList.IndexOf(aI));
        Save();
    }


/// <summary>
/// Restores Map from save
/// </summary>
    public static void RestoreMap()
    {
        //We have to do this after the radar is inited

        List<IslandHandler> islands = SingletonWithFullInspector<MapGenerator>.Instance.IslandList;
        int len = islands.Count;
        int[] vis = pPrefs.GetValue<int[]>(IslandVisited);
        if (vis != null)
        {
            for (int i = 0; i < vis.Length; i++)
            {
                int ind = vis[i];
                // Saved indexes beyond the current island count are ignored.
                if (len > ind)
                    islands[ind].MarkAsVisited();
            }
        }
        if (pPrefs.HasKey(PlayerIsland))
        {
            MapGenerator.CurrentPlayerIsland = islands[pPrefs.GetValue<int>(PlayerIsland)];
            SingletonWithFullInspector<BackgroundManager>.Instance.CurrentFlora = MapGenerator.CurrentPlayerIsland.FloraHere;
        }
        //=========================
        int[] viss = pPrefs.GetIntArray(VornShipYards);
        if (viss != null)
        {
            for (int i = 0; i < viss.Length; i++)
            {
                int ind = viss[i];
                if (len > ind)
                    islands[ind].CreateDocs();
            }
        }

        //=================



        //Resources and race we need to keep separate
        int[] resources = pPrefs.GetIntArray(IslandResource);
        Race[] race = pPrefs.GetIntArray(IslandRaces).Select(x => (Race)x).ToArray();
        for (int i = 0; i < len; i++)
        {
            //If we had a race set it
            IslandHandler island = islands[i];
            // Spirit is treated as the default race, so only other races are applied; resources
            // are applied whenever a value exists for that index.
            if (race.Length > i && race[i] != Race.Spirit)//Spirit is default - we need to set everything else
            {
                island.SetToRace(race[i]);
            }
            //if we had resources set it
            if (resources.Length > i)
            {
                island.CurrentResource = resources[i];
            }
        }

        Trio<int, string, Race>[] quest = pPrefs.GetValue<Trio<int, string, Race>[]>(IslandEncountersKey);

        if (quest != null)
        {
            foreach (var item in quest)
            {
                IslandHandler island = islands[item.First];
                island.LoadEncounterSave(item.Second);
                island.QuestRace = item.Third;
            }
        }
        var itemQuest = pPrefs.GetValue<Pair<int, string>[]>(IslandTags);

        if (itemQuest != null)
        {
            foreach (var item in itemQuest)
            {
                IslandHandler island = islands[item.First];
                island.QuestTag = item.Second;
            }
        }

        RestoreMapCrates();
    }

    public static string[] GetMapShipData()
    {
        return pPrefs.GetValue<string[]>(EnemyShips);
    }

    /// <summary>
    /// Reattaches each saved encounter to the ship at its saved index; ships that were bringing a
    /// quest resume moving toward the player ship, and the last contacted ship is reloaded when its
    /// index is less than the ship count.
    /// </summary>
    public static void RestoreShipQuests()
    {

        Trio<int, string, bool>[] quest = pPrefs.GetValue<Trio<int, string, bool>[]>(ShipQuests);
        var ships = SingletonWithFullInspector<MapGenerator>.Instance.EnemyList;
        if (quest != null)
        {
            foreach (var item in quest)
            {
                EnemyShipAI ship = ships[item.First];
                ship.LoadEncounterSave(item.Second);

                if (item.Third)
                {
                    ship.BringingQuestToPlayer = true;
                    ship.MovingTarget = Singleton<PlayerShipHandle>.Instance.transform;
                }
            }
        }
        int ls = pPrefs.GetValue<int>(LastContacterShip);
        if (ships.Count > ls)
        {
            Singleton<PlayerShipHandle>.Instance.LoadLastContactedShip(ships[ls]);
        }
    }
#endregion

    public static int GetMapSeed()
    {
        return pPrefs.GetValue<int>(MapSeed);
    }

    public static void SetMapSeed(int seed)
    {
        pPrefs.SetValue(MapSeed, seed);
    }

    public static void SetMapTime(float time)
    {
        pPrefs.SetValue(MapDeltaTime, time);
    }
    public static float GetMapTime()
    {
        return pPrefs.GetValue<float>(MapDeltaTime);
    }

    /// <summary>
    /// History is kept as one string in a separate History{n}.txt store and written at once; the
    /// directory is rebuilt here in case this runs before Awake has set it.
    /// </summary>
    public static void SetHistory(string text)
    {
        if (GameSettings.ForceEncounterFromBuilder)
            return;

        directory = Application.dataPath + Path.DirectorySeparatorChar + "Saves" + Path.DirectorySeparatorChar;
        string name = History + currentProfile + ".txt";
        FileInfo file = new FileInfo(directory + name);
        Perlib historyPrefs = new Perlib(file);
        historyPrefs.FileNameForSteam = name;
        historyPrefs.Open();
        historyPrefs.SetValue<string>(History, text);
        historyPrefs.Save();
    }

    public static string GetHistory()
    {
        string name = History + currentProfile + ".txt";
        FileInfo file = new FileInfo(directory + name);
        Perlib historyPrefs = new Perlib(file);
        historyPrefs.FileNameForSteam = name;
        historyPrefs.Open();
        return historyPrefs.GetValue<string>(History, string.Empty);
    }

    /// <summary>
    /// A run counts as saved only when both the map seed and the team list exist.
    /// </summary>
    public static bool HasSavedState()
    {
        return pPrefs.HasKey(MapSeed) && pPrefs.HasKey(TeamList);
    }

    public static int GetDifficulty()
    {
        // Difficulty is read from GlobalPrefs under its own literal key, defaulting to 1.
        return GlobalPrefs.GetValue<int>("难度", 1);
    }

    /// <summary>
    /// Run-wide values serialized as one object under GeneralData; ResetCurrentGame replaces it
    /// with a fresh instance, so every field returns to the defaults set here.
    /// </summary>
    public class SaveData
    {
        public System.Collections.Generic.List<string> UnlocksThisGame = new System.Collections.Generic.List<string>();
        public int lastPickedPlayer = -1;

        public bool ThisFightIsDuel;

        public bool DuelIsFriendly;

        public bool DuelWasWon;


        public Dictionary<string, string> KeywordDic = new Dictionary<string, string>();

        public int CurrentTurn;

        public TurnManager.TurnPhases CurrentPhase;

        public Dictionary<string, int> BattleAchivements = new Dictionary<string, int>();

        public bool AdvantureQuestGiven;

        public float TotalInfluence;

        public Dictionary<string, int> PersonaRandoms = new Dictionary<string, int>();

        public int KingInvadeCount;

        public bool KingHasInvadedTheCitidel;

        public string LastUsedInhabitant;

        public string LastLoadedMapName;

        public bool AchivementGlobalChanged;

        public bool[] AchivementCharChanged = new bool[4];

        public int NumberOfHeadHiltUpgrades;
        public int NumberOfEnchantmentUpgrades;
        public int NumberOfMiscUpgrades;

        public List<string> SelectedSettings = new List<string>();

        public IslandSettings LastLoadedSetting = IslandSettings.RandomSetting;

        public bool CitidelWasFound;


        public List<Pair<string, int>> FaceUsedList = new List<Pair<string, int>>();

        public Dictionary<string, int> MatchList = new Dictionary<string, int>();

        /// <summary>
        /// Six slots copied onto the two players' misc powers in RestoreCharUpgrades, player 1's
        /// powers first.
        /// </summary>
        public int[] Miscupgrades = new int[6];

        public Dictionary<string, int> ExternalRewardsGiven = new Dictionary<string, int>();

        public List<string> First3Vorns = new List<string>();

        /// <summary>
        /// Compared with TotalPlayTime in UseAnyUnlockHelp.
        /// </summary>
        public float LastUnlockTime;

        public List<string> [] PersonaUsedPerChar = new List<string>[5];
    }
    
    /// <summary>
    /// One saved battle character; charSide 0 means a player-side AI ally and 2 a neutral, other
    /// values are restored as regular enemies.
    /// </summary>
    public class EnemyHolder
    {
        public string type;
        public int Hex;
        public int charSide;
        public bool isReverse;
        public string frozen;
        public int faceIndex;
    }

    /// <summary>
    /// Returns true when the Steam player name equals a fixed string or when Unity can check and
    /// reports the build as not genuine.
    /// </summary>
    public static bool GameIsNotOk()
    {
        if (SteamHandle.PlayerName == "IGGGAMES")
            return true;

        if (Application.genuineCheckAvailable && !Application.genuine)
            return true;

        return false;
    }

    public static bool UseAnyUnlockHelp()
    {
        // True once total play time is more than 1200 seconds (twenty minutes) past
        // Data.LastUnlockTime; e.g. LastUnlockTime 3000 needs more than 4200 seconds played.
        return TotalPlayTime() > Data.LastUnlockTime + 1200f;
    }

}
