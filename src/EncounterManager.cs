/*
 * Chooses, loads and advances story encounters, then applies the reward tags their dialogs and
 * choices carry. A new encounter is picked by weighted chance from requirement-filtered pools,
 * loaded through LoadCurrentEncounter, and its first dialog sets up the island board and enemy
 * lineup in LoadMapFromDialog. The dialog UI then calls DialogChoiceSelected, which grants rewards
 * and either shows the next dialog, starts a battle or returns to the map; FinishBattle resumes
 * from the stored LastChoice afterwards. CurrentEncounter, CurrentDialog, LastChoice,
 * RandomGenerator and the resource-spawn flags are shared by all of these steps, and Start must
 * run before any pick because it creates the random source. Requirements and rewards are plain
 * string tags, checked by the static CheckRequirements and dispatched by GetAndGiveReward.
 */
using Google2u;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// This class handles all the encounters in the game.
/// </summary>
public class EncounterManager : Singleton<EncounterManager>
{

    /// <summary>
    /// Encounter being played. Goto parsing, dialog requirement checks, author-prefixed reward
    /// names and error messages all read it, and GetRandomEncounter removes it from the candidates
    /// so the same encounter is not picked twice in a row.
    /// </summary>
    public Encounter_Holder CurrentEncounter;
    /// <summary>
    /// Dialog on screen now. LoadCurrentEncounter, ShowDialog and LoadSavedEncounter set it;
    /// startLoadedDialogHelper shows it and GetTheCharactersToTalk starts its search from it.
    /// </summary>
    public Dialog_Holder CurrentDialog;
    /// <summary>
    /// Choice the player picked most recently. FinishBattle reads its Dialogs to find the
    /// after-battle dialog, and the key combination in Update is ignored while it is null.
    /// </summary>
    Choice_Holder LastChoice;
    /// <summary>
    /// Set only by the key combination in Update; nothing in this class clears it.
    /// </summary>
    static public bool CheatUsed;
    /// <summary>
    /// Icon sprites keyed by lowercased sprite name, built once in ReadChoiceIcons;
    /// GetDialogChoiceIcon lowercases its key before the lookup so keys match regardless of case.
    /// </summary>
    public Dictionary<string, Sprite> DialogChoiceDic; //where string is the key
    /// <summary>
    /// The Protect_Chosen reward reads this and only logs an error when it is null, so it has to be
    /// assigned before that reward is granted.
    /// </summary>
    public CharMainHandle CharPickedByDialog;
    /// <summary>
    /// Entries for the dialog reward box, appended by reward handlers below; this class only ever
    /// adds to it.
    /// </summary>
    public List<DialogRewardBox.RewardHolder> RewardList = new List<DialogRewardBox.RewardHolder>();

    /// <summary>
    /// Running net change per resource, indexed by casting ResourceTypes to int, so every resource
    /// value used here must fall in 0..3. Gains add, Pay_ rewards subtract, and set_dust_limit
    /// overwrites the dust slot instead of adding to it.
    /// </summary>
    [HideInInspector]
    public int[] ResourceRewards = new int[4];

    /// <summary>
    /// Random source fetched from SaveGameManager in Start. Weighted encounter and dialog rolls,
    /// resource amounts and pack categories use it; RandomItem picks in this class do not take it
    /// as an argument.
    /// </summary>
    public System.Random RandomGenerator;
    /// <summary>
    /// True after a new encounter is loaded, so the next ShowDialog rebuilds the board even when
    /// setting and inhabitants match; LoadMapFromDialog clears it once it actually loads a setting.
    /// </summary>
    bool ResetInhabitantsAfterFight;

    /// <summary>
    /// Flags telling which resources spawned on the map
    /// </summary>
    public bool HasFrag;
    public bool HasDust;
    public bool HasFood;

    /// <summary>
    /// To avoid randomization when a group is met on the same island twice or more.
    /// </summary>
    string LastUsedPackId;
    /// <summary>
    /// Lineup chosen for LastUsedPackId. When the same pack tag appears again before
    /// LoadCurrentEncounter clears the id, these exact enemies are reused instead of rolling a new
    /// pack row.
    /// </summary>
    string[] LastUsedPackGuys;

    /// <summary>
    /// Shuffled bag deciding whether a non-homeland pick uses a reputation encounter:
    /// ReputationChanceSlot.x true entries and y minus x false ones, one popped per pick and
    /// refilled when empty. With x = 3 and y = 10, three of every ten picks use reputation
    /// encounters. The 10 passed here is only the initial capacity.
    /// </summary>
    List<bool> ReputationUseWindow = new List<bool>(10);

    /// <summary>
    /// Raised from the Unlock_ reward when the unlocked class is a companion.
    /// </summary>
    public static event EventManager.EventHandler CompanionUnlocked;

    /// <summary>
    /// Pack table whose Rows LoadMapFromDialog searches by _Pack_ID; assigned in Start.
    /// </summary>
    public static Google2u.Inhabitants InhabitantList = null;
    // Use this for initialization
    void Start()
    {
        // Icons are read first, then the random source and the pack table; GetNextEncounter and
        // the reward rolls use RandomGenerator, so nothing may pick an encounter before Start has
        // run.
        ReadChoiceIcons();
        RandomGenerator = SaveGameManager.GetEncounterRandom();

        InhabitantList = Inhabitants.Instance;
    }

    void ReadChoiceIcons()
    {
        // ToDictionary throws on duplicate keys, so two icons whose names differ only in case
        // would stop the dictionary being built.
        DialogChoiceDic = IconListHolder.Instance.IconList.ToDictionary(x => x.name.ToLower());
    }

    void Update()
    {
        // Holding F and L while pressing Y ends the current battle at once, only after a choice
        // has been made. Errors are logged instead of thrown so Update keeps running.
        if (Input.GetKey(KeyCode.F) && Input.GetKey(KeyCode.L) && Input.GetKeyDown(KeyCode.Y) && LastChoice != null)
        {
            CheatUsed = true;
            try
            {
                FinishBattle();
            }
            catch (Exception ex)
            {
                Debug.LogError("Fly had an exception : " + ex);
            }
        }
    }



    /// <summary>
    /// Builds the pool for the next ordinary encounter and returns one weighted pick; forced-first
    /// encounters and the homeland or reputation rules decide which pool is used.
    /// </summary>
    Encounter_Holder GetNextEncounter()
    {
        // Forced-first encounters play one at a time in list order: the first one whose ForceEnc
        // marker is unset and whose requirements pass is returned, and the marker is written
        // before returning so the next call moves on to the following one.
        if (EncounterDatabase.EncounterData.ContainsKey(EncounterCategory.ForceFirst))
        {
            var ffe = EncounterDatabase.EncounterData[EncounterCategory.ForceFirst].FirstOrDefault(x => !SaveGameManager.HasEncounterVariable("ForceEnc" + x.EncounterName) && CheckRequirements(x.Requirements, false, x));
            if (ffe != null)
            {
                print("Playing force encounter: " + ffe.EncounterName);
                SaveGameManager.SetEncounterVariable("ForceEnc" + ffe.EncounterName, false);
                return ffe;
            }
        }

        // The three spawn flags are rolled only on this path, so a forced encounter keeps the
        // previous values. Each compares a roll from 0 up to 100 with a percentage setting:
        // FragChance 30 gives frag on rolls 0 to 29. The flags later steer which resources the
        // pack rewards hand out.
        HasFrag = RandomGenerator.GetRandomRange(0, 100) < SingletonWithFullInspector<GameSettings>.Instance.FragChance;
        HasDust = RandomGenerator.GetRandomRange(0, 100) < SingletonWithFullInspector<GameSettings>.Instance.DustChance;
        HasFood = RandomGenerator.GetRandomRange(0, 100) < SingletonWithFullInspector<GameSettings>.Instance.FoodChance;

        // Indexed directly, so the Encounter category has to exist in the database or this throws.
        var listOfEncounters = EncounterDatabase.EncounterData[EncounterCategory.Encounter];

        if (SaveGameManager.IsOnBoardingGame())
        {
            // Onboarding games keep only encounters whose every dialog opens with a plain Dialogue
            // choice; each dialog must have at least one choice for Choices[0] to be read.
            listOfEncounters = listOfEncounters.Where(x => x.Dialogs.All(y => y.Choices[0].type == ChoiceTypes.Dialogue)).ToList();
        }

        if (MapGenerator.CurrentPlayerIsland != null)
        {
            // Homeland islands take encounters tagged homeland or rewarding the island's race.
            // Requirements are filtered here, which is why the final GetRandomEncounter call skips
            // its own check.
            if (MapGenerator.CurrentPlayerIsland.isHomeLand)
            {
                var raceOfIsland = MapGenerator.CurrentPlayerIsland.RaceInside;
                listOfEncounters = listOfEncounters.Where(x => x.Requirements.Contains("homeland") || (x.RaceRewardList != null && x.RaceRewardList.Contains(raceOfIsland))).Where(x => CheckRequirements(x.Requirements, false, x)).ToList();
                print("GetNextEncounter Homeland Encounter for " + raceOfIsland.ToStringFast() + " listcount: " + listOfEncounters.Count);
            }
            else
            {
                // Refill the bag once it runs out, then shuffle so true entries fall in random
                // positions.
                if (ReputationUseWindow.Count == 0)
                {
                    for (int i = 0; i < SingletonWithFullInspector<GameSettings>.Instance.ReputationChanceSlot.x; i++)
                    {
                        ReputationUseWindow.Add(true);
                    }
                    for (int i = 0; i < SingletonWithFullInspector<GameSettings>.Instance.ReputationChanceSlot.y - SingletonWithFullInspector<GameSettings>.Instance.ReputationChanceSlot.x; i++)
                    {
                        ReputationUseWindow.Add(false);
                    }
                    ReputationUseWindow.Shuffle();
                }

                // Take the last entry and remove it, so each bag entry is used exactly once.
                bool useRepThisTime = ReputationUseWindow.Last();
                ReputationUseWindow.RemoveAt(ReputationUseWindow.Count - 1);


                // Reputation picks use encounters rewarding the race tied to the island's flora.
                // If none pass their requirements, the pool falls back to neutral encounters and
                // the flag is cleared for the log line below.
                if (useRepThisTime)
                {
                    Race repRace = MapGenerator.GetRaceOfIslandType(MapGenerator.CurrentPlayerIsland.FloraHere);
                    listOfEncounters = listOfEncounters.Where(x => x.RaceRewardList != null && x.RaceRewardList.Contains(repRace)).Where(x => CheckRequirements(x.Requirements, false, x)).ToList();
                    if (listOfEncounters.Count == 0)
                    {
                        string debugw = "No reputation encounter left for " + repRace.ToStringFast() + " rep: " + SingletonWithFullInspector<PartyManager>.Instance.AllienceChart.GetOrDefault(repRace) + " using non rep encounters";
                        Debug.LogError(debugw);

                        listOfEncounters = EncounterDatabase.EncounterData[EncounterCategory.Encounter].Where(x => x.RaceRewardList == null).Where(x => CheckRequirements(x.Requirements, false, x)).ToList();
                        useRepThisTime = false;
                    }


                }
                else
                {
                    // Non-reputation picks use only neutral encounters, those with no race reward
                    // list.
                    listOfEncounters = listOfEncounters.Where(x => x.RaceRewardList == null).Where(x => CheckRequirements(x.Requirements, false, x)).ToList();

                }

                print("Encounter should have rep : " + useRepThisTime + " listcount: " + listOfEncounters.Count);
            }


        }
        else
        {
            Debug.LogError("GetNextEncounter MapGenerator.CurrentPlayerIsland is null!");
        }

        // The pool is already filtered, so the requirement check is skipped; an empty pool makes
        // GetRandomEncounter fall back to the whole Encounter category with checks on.
        return GetRandomEncounter(listOfEncounters, true);
    }



    // Loads the encounter from start
    public void LoadSavedEncounter(string EncName, int[] CurrentEncounterIndexArray, UIManager.GameState gameState)
    {
        // Encounters are matched by exact name; an unknown name logs and drops the player back to
        // the map.
        CurrentEncounter = EncounterDatabase.AllEncounters.FirstOrDefault(x => x.EncounterName == EncName);

        if (CurrentEncounter == null)
        {
            Debug.LogError("Error loading encounter " + EncName);
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
            return;
        }

        try
        {
            Dialog_Holder lastValidEncounterDialog;

            // The saved index array is [first dialog, choice, dialog, choice, dialog, ...]. For
            // [2, 0, 1, 3] the replay starts at Dialogs[2], follows choice 0 to its Dialogs[1],
            // then follows choice 3, whose next dialog is re-rolled because no index follows it. A
            // null or empty array rolls a fresh opening dialog.
            if (CurrentEncounterIndexArray == null || CurrentEncounterIndexArray.Length == 0)
            {
                CurrentDialog = GetRandomDialog(CurrentEncounter.Dialogs);
                if (CurrentDialog == null)
                {
                    Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
                    return;
                }

                lastValidEncounterDialog = CurrentDialog;

            }
            else
            {
                int index = CurrentEncounterIndexArray[0];
                CurrentDialog = CurrentEncounter.Dialogs[index];
                lastValidEncounterDialog = CurrentDialog;
                // Odd positions hold choice indexes and the entry after each holds the dialog
                // reached through that choice.
                for (int i = 1; i < CurrentEncounterIndexArray.Length; i += 2)
                {
                    int clickedIndex = CurrentEncounterIndexArray[i];
                    // A choice index past the end stops the replay; the dialog reached so far
                    // stays current.
                    if (CurrentDialog.Choices == null || CurrentDialog.Choices.Length <= clickedIndex)
                    {
                        break;
                    }

                    // LastChoice is rebuilt during replay because FinishBattle needs it when the
                    // load resumes inside a battle.
                    LastChoice = CurrentDialog.Choices[clickedIndex].ParseTagChoice(CurrentEncounter);
                    if (CurrentEncounterIndexArray.Length > i + 1)
                    {
                        index = CurrentEncounterIndexArray[i + 1];
                        if (LastChoice.Dialogs.Length == 0)
                        {
                            Debug.LogError("Dialog count of a choice is zero but it was saved");
                            break;
                        }

                        if (LastChoice.Dialogs.Length <= index)
                        {
                            Debug.LogError("Dialog count of a choice is bigger then dialog count but it was saved");
                            break;
                        }

                        // Saved dialog indexes are resolved through the same Goto parsing as live
                        // play, so they land on the same dialog.
                        CurrentDialog = ParseGotoInDailog(LastChoice.Dialogs[index]);
                        if (CurrentDialog.Setting != IslandSettings.DontChange)
                        {
                            lastValidEncounterDialog = CurrentDialog;
                        }
                    }
                    else
                    {
                        //if we also saved an index then the dialogs were in order, otherwise it was a random
                        // Only random choices are last
                        CurrentDialog = GetRandomDialog(LastChoice.Dialogs);
                        // A null here means the choice had no dialogs to roll from, so the load is
                        // abandoned.
                        if (CurrentDialog == null)
                        {
                            Debug.LogError("Loading dialog returned empty dialog going back to map");
                            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
                            return;
                        }


                        CurrentDialog = ParseGotoInDailog(CurrentDialog);
                        if (CurrentDialog.Setting != IslandSettings.DontChange)
                        {
                            lastValidEncounterDialog = CurrentDialog;
                        }

                    }
                }
            }

            // The board comes from the saved setting instead of being rebuilt from the replayed
            // dialog.
            SingletonWithFullInspector<BackgroundManager>.Instance.LoadMapFromSetting(SaveGameManager.Data.LastLoadedSetting, false);

            // The saved game state decides whether play resumes in the dialog screen or inside the
            // saved battle.
            if (gameState == UIManager.GameState.Dialog)
            {
                StartLoadedDialog();
            }
            else
            {
                StartCoroutine(StartBattleFromLoading());
            }
        }
        catch (Exception e)
        {
            // Any failure during replay is logged, sent through ParseHandle.SendError and ends on
            // the map rather than leaving a half-loaded encounter.
            string debugString = "LoadSavedEncounter has exception " + e.ToString();
            Debug.LogError(debugString);
            ParseHandle.SendError(debugString);
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
        }
    }

    /// <summary>
    /// Resumes a saved battle; the saved characters must already be restored into TurnManager
    /// before this runs.
    /// </summary>
    IEnumerator StartBattleFromLoading()
    {
        // Without restored characters there is no battle to continue, so the player returns to the
        // map.
        if (Singleton<TurnManager>.Instance.AllCharacters.Count == 0)
        {
            Debug.LogError("StartBattleFromLoading was called with empty turnmanager guys");
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
            yield break;
        }

        // Union merges the party into the restored characters without adding anyone twice.
        Singleton<TurnManager>.Instance.AllCharacters = Singleton<TurnManager>.Instance.AllCharacters.Union(PartyManager.AllParty).ToList();

        // The board must finish showing before the state switches to Battle and the battle
        // continues.
        yield return StartCoroutine(SingletonWithFullInspector<BackgroundManager>.Instance.ShowMap());

        Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Battle);
        Singleton<TurnManager>.Instance.ContinueLoadedBattle();

        // Neutral characters are reapplied after the battle continues.
        SingletonWithFullInspector<BattleSetter>.Instance.Neturals.ForEach(x =>
        {
            BattleSetter.SetNetural(x);
        });
    }

    /// <summary>
    /// Loads the random encounter
    /// </summary>
    public void LoadNewEncounterForIsland()
    {
        // An eligible unlock encounter takes priority over the normal island pick.
        if (WillLoadUnlockEncounter(EncounterCategory.Encounter))
        {
            return;
        }

        LoadFixEncounter(GetNextEncounter());
    }

    /// <summary>
    /// Loads the first eligible unlock encounter of the category and returns true, or returns false
    /// so the caller loads a normal one.
    /// </summary>
    bool WillLoadUnlockEncounter(EncounterCategory catagory)
    {
        // Three gates: more than five in-game days on the map, unlock data for this category, and
        // more than 180 seconds of play since the last unlock. An unlock at play time 1000 blocks
        // the next until play time passes 1180; the Unlock_ reward sets LastUnlockTime.
        if (SingletonWithFullInspector<MapGenerator>.Instance.MapTime > SingletonWithFullInspector<MapGenerator>.Instance.OneDayInSeconds * 5
            && EncounterDatabase.UnlockData.ContainsKey(catagory)
                && SaveGameManager.TotalPlayTime() > SaveGameManager.Data.LastUnlockTime + 180)
        {
            // Unlock encounters are tried in list order; the first whose requirements pass is
            // used.
            var unlockEnc = EncounterDatabase.UnlockData[catagory].FirstOrDefault(x => CheckRequirements(x.Requirements, false, x));
            if (unlockEnc != null)
            {
                LoadFixEncounter(unlockEnc);
                return true;
            }
        }
        return false;
    }

    public void LoadNewEncounterFromCatagory(EncounterCategory catagory)
    {
        if (WillLoadUnlockEncounter(catagory))
        {
            return;
        }

        // The category pick sets CurrentEncounter, then the shared load path plays it.
        SetCurrentEncounterFromType(catagory);
        LoadCurrentEncounter();
    }

    public void LoadFixEncounter(Encounter_Holder encounter)
    {
        CurrentEncounter = encounter;
        LoadCurrentEncounter();
    }

    /// <summary>
    /// Shared load path: marks OnlyOnce encounters, resets pack and board state, saves, rolls the
    /// opening dialog and builds its board.
    /// </summary>
    void LoadCurrentEncounter()
    {
        // An encounter without dialogs is reported and swapped for a random ordinary encounter
        // that has some; that swap ignores chances and requirements.
        if (CurrentEncounter.Dialogs == null || CurrentEncounter.Dialogs.Length == 0)
        {
            string debugString = "LoadFixEncounter was passed empty dialog encounter " + CurrentEncounter.EncounterName;
            Debug.LogError(debugString);
            ParseHandle.SendError(debugString);
            CurrentEncounter = EncounterDatabase.EncounterData[EncounterCategory.Encounter].Where(x => x.Dialogs != null && x.Dialogs.Length != 0).RandomItem();
        }


        // Writing the Once_ marker at load time makes the OnlyOnce requirement in
        // CheckPrerequisiteHelper fail from now on, so the encounter cannot be picked again.
        if (CurrentEncounter.Requirements.Contains("OnlyOnce"))
        {
            SaveGameManager.SetEncounterVariable("Once_" + CurrentEncounter.EncounterName, false);
            print("Only once set");
        }

        ResetInhabitantsAfterFight = true; //this should always reset inhabitants on any new encounter
        // Clearing the pack id makes the first pack tag of this encounter roll a new lineup.
        LastUsedPackId = string.Empty;

        SaveGameManager.Data.FaceUsedList.Clear();
        // The encounter is saved before its opening dialog is rolled, and the whole save is
        // written after the roll.
        SaveGameManager.SaveCurrentEncounter();
        CurrentDialog = GetRandomDialog(CurrentEncounter.Dialogs);
        SaveGameManager.Save();

        LoadMapFromDialog(CurrentDialog, MapGenerator.GetCurrentDifficulty());
    }

    /// <summary>
    /// Used to load a random encounter from a type (alien face, strange hood etc)
    /// </summary>
    /// <param name="catagory"></param>
    void SetCurrentEncounterFromType(EncounterCategory catagory)
    {
        // An unknown category logs and falls back to the normal island pick.
        if (!EncounterDatabase.EncounterData.ContainsKey(catagory))
        {
            Debug.LogError(catagory + " type could not be found at EncounterDatabase.");
            LoadNewEncounterForIsland();
            return;
        }

        var listOfEncounter = EncounterDatabase.EncounterData[catagory];

        SaveGameManager.SaveCurrentEncounter();
        // The requirement check stays on here because the category list is used unfiltered.
        CurrentEncounter = GetRandomEncounter(listOfEncounter);
        SaveGameManager.Save();
    }

    /// <summary>
    /// True when a dialog can be shown on the current board without reloading. This is never the
    /// case right after a new encounter loads; otherwise it holds when the dialog keeps the
    /// setting, or when the setting is unchanged and the inhabitant string equals the saved one or
    /// is PreviousInhabitants.
    /// </summary>
    bool CheckIfDialogDonChangeGuys(Dialog_Holder dialog)
    {
        return !ResetInhabitantsAfterFight && (
            dialog.Setting == IslandSettings.DontChange ||
            (
            SingletonWithFullInspector<BackgroundManager>.Instance.CurrentSetting == dialog.Setting &&
            (
            dialog.Inhabitant == SaveGameManager.Data.LastUsedInhabitant ||
            dialog.Inhabitant == "PreviousInhabitants"
            )
            )
            );
    }

    /// <summary>
    /// Loads the dialog's island setting and turns its inhabitant string into the enemy list for
    /// the next battle; difficulty picks pack rows and may be raised by pack tags.
    /// </summary>
    void LoadMapFromDialog(Dialog_Holder dialog, int difficulty)
    {
        // Dialogs that keep the setting leave the board, enemies and reset flag untouched.
        if (dialog.Setting == IslandSettings.DontChange)
        {
            return;
        }

        ResetInhabitantsAfterFight = false;
        SingletonWithFullInspector<BackgroundManager>.Instance.LoadMapFromSetting(dialog.Setting);
        CharacterManager.faceCopy = null;

        if (dialog.Inhabitant != string.Empty)
        {
            //Important: SingletonWithFullInspector<BattleSetter>.Instance.MonsterSpawnPointIndex goes from 0 to 5 and this list goes from 1 to 6
            //We accomedate this by putting characters 2,3,4,5(6) in order of index 1,2,3,4(5)
            //for this reason list [CharacterCore2] goes in [loculist index[1]]
            var splitArray = dialog.Inhabitant.Split();

            // PreviousInhabitants is replaced by the saved lineup and the rest of the tags are
            // appended to it. The keyword is 19 characters long, so Substring(19) keeps the
            // leading space. Saved "Orc Orc" plus dialog "PreviousInhabitants Troll" gives tags
            // Orc, Orc, Troll and saves "Orc Orc Troll".
            if (splitArray[0] == "PreviousInhabitants")
            {
                splitArray = SaveGameManager.Data.LastUsedInhabitant.Split().Concat(splitArray.Skip(1)).ToArray();

                SaveGameManager.Data.LastUsedInhabitant = SaveGameManager.Data.LastUsedInhabitant + dialog.Inhabitant.Substring(19);
            }
            else
            {
                SaveGameManager.Data.LastUsedInhabitant = dialog.Inhabitant;
            }

            // The first remove_X tag drops every tag starting with X and every remove_ tag,
            // ignoring case, then stops looking. "Orc Orc Troll remove_Orc" leaves only Troll.
            for (int i = 0; i < splitArray.Length; i++)
            {
                if (splitArray[i].StartsWith("remove_", true))
                {
                    string ToRemove = splitArray[i].Substring(7);
                    splitArray = splitArray.ToList().Where(x => !(x.StartsWith(ToRemove, true) || x.StartsWith("remove_", true))).ToArray();
                    break;
                }
            }

            // RandomCompanion or RandomCompanion_N becomes up to N companion classes not already
            // in the party, taken in list order. Without a suffix one is added. A suffix that is
            // not a number sets count to 0 through TryParse, so no companion is added.
            string companion = splitArray.FirstOrDefault(x => x.StartsWith("RandomCompanion", true));
            if (companion != null)
            {
                var companions = companion.Split('_');
                int count = 1;
                if (companions.Length == 2)
                {
                    int.TryParse(companions[1], out count);
                }

                var result = SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList
                    .Where(x => x.isCompanion && PartyManager.AllParty.All(w => w.Stats.charClassNew != x.charClassNew)).Take(count).Select(x => x.ClassAsString);
                splitArray = splitArray.Where(x => !x.StartsWith("RandomCompanion", true)).ToList().Concat(result).ToArray();

            }

            // ClonePlayers is a flag for BattleSetter, not a character, so it is removed before
            // the lineup is built.
            string cloneplayers = splitArray.FirstOrDefault(x => x == "ClonePlayers");
            if (cloneplayers != null)
            {
                SingletonWithFullInspector<BattleSetter>.Instance.ClonePlayersOnNextSummon = true;
                splitArray = splitArray.Where(x => x != "ClonePlayers").ToList().ToArray();
            }

            List<string> GuyList = new List<string>(7);

            foreach (var name in splitArray)
            {
                // pack_ tags pull a lineup from the pack table. A tag equal to the last one used
                // repeats the stored lineup, so meeting the same pack twice in one encounter gives
                // the same enemies.
                if (name.StartsWith("pack_", true))
                {
                    string packID = name.Substring(5);
                    if (LastUsedPackId == packID)
                    {
                        GuyList.AddRange(LastUsedPackGuys);
                    }
                    else
                    {

                        // A pack_ID_d+N suffix raises difficulty by N, and the raise carries over
                        // to later pack tags in the same string. pack_orcs_d+1 at difficulty 2
                        // looks for rows of difficulty 3 under id orcs.
                        if (packID.Contains("_"))
                        {
                            var found = packID.Split('_');
                            packID = found[0];

                            if (found[1].StartsWith("d+"))
                            {
                                int val = 0;
                                int.TryParse(found[1].Substring(2), out val);
                                difficulty += val;
                            }
                        }


                        // The id is matched as a substring of _Pack_ID, so a short id can match
                        // several packs.
                        var listFound = InhabitantList.Rows.FindAll(x => x._Pack_ID.Contains(packID));
                        if (listFound.Count == 0)
                        {
                            Debug.LogError("Could not find a pack with id " + dialog.Inhabitant + " for " + CurrentEncounter.EncounterName);
                            continue;
                        }

                        // A row of the exact difficulty is preferred; if none exists, any row of
                        // the pack is used.
                        var foundPack = listFound.Where(x => x._Difficulty == difficulty).RandomItem();

                        if (foundPack == null)
                        {
                            foundPack = listFound.RandomItem();
                        }


                        var array = new[] { foundPack._Character1, foundPack._Character2, foundPack._Character3 , foundPack._Character4, foundPack._Character5, foundPack._Character6 , foundPack._Character7 };
                        // Empty character slots are dropped so only named enemies are spawned.
                        array = array.Where(x => x != string.Empty).ToArray();

                        // Onboarding games, and difficulty 0 with the exact case-sensitive tag
                        // Pack_vorn, keep only the first difficulty plus one enemies: at
                        // difficulty 1, two.
                        if (SaveGameManager.IsOnBoardingGame() || (SaveGameManager.GetDifficulty() == 0 && name == "Pack_vorn"))
                        {
                            array = array.Take(MapGenerator.GetCurrentDifficulty() + 1).ToArray();
                        }


                        GuyList.AddRange(array);

                        // The full tag text, including any _d+N suffix, is stored, so only an
                        // identical tag reuses this lineup.
                        LastUsedPackId = name.Substring(5);
                        LastUsedPackGuys = array;
                        // With several packs, the last rolled pack decides the trait count.
                        SingletonWithFullInspector<BattleSetter>.Instance.NumberOfMonsterTraits = foundPack._No_of_Traits;
                    }
                }
                else
                {
                    GuyList.Add(name);
                }
            }

            SingletonWithFullInspector<BattleSetter>.Instance.SetNewBattle(GuyList);
        }
        else
        {
            // An empty inhabitant string means no enemies: the party including the dead is
            // snapshotted, enemy lists are cleared and the empty lineup is saved.
            Singleton<SaveGameManager>.Instance.AllCharactersWithDead = PartyManager.AllPartyWithDead.ToList();
            SingletonWithFullInspector<BattleSetter>.Instance.EnemiesCharacters.Clear();
            SaveGameManager.Data.LastUsedInhabitant = dialog.Inhabitant;
            SaveGameManager.RemoveEnemies();
            SaveGameManager.SaveBattleGuys();
        }


        // Flagged so the background rebuilds its characters for the new board.
        SingletonWithFullInspector<BackgroundManager>.Instance.ReloadCharacters = true;
    }

    public void StartLoadedDialog()
    {
        StartCoroutine(startLoadedDialogHelper());
    }

    /// <summary>
    /// Shows the board, grants the dialog's rewards, checks achievements and then opens the dialog
    /// screen.
    /// </summary>
    System.Collections.IEnumerator startLoadedDialogHelper()
    {
        yield return StartCoroutine(SingletonWithFullInspector<BackgroundManager>.Instance.ShowMap());
        // Rewards are skipped while a save is loading, so resuming a dialog does not grant its
        // rewards twice.
        if (!SaveGameManager.IsLoading)
        {
            GetAndGiveReward(CurrentDialog.Rewards);
        }
        SingletonWithFullInspector<AchievementManager>.Instance.CheckAchievements();

        Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Dialog);
        Singleton<UIManager>.Instance.DialogUI.ShowDialog(CurrentDialog);
    }

    /// <summary>
    /// This function loads the island before changing the screen to DialogUI
    /// </summary>
    void ShowDialog(Dialog_Holder dialog)
    {
        CurrentDialog = dialog;        

        // Same board: rewards and achievements are handled here, then the dialog opens right away.
        if (CheckIfDialogDonChangeGuys(dialog))
        {
            GetAndGiveReward(dialog.Rewards);
            SingletonWithFullInspector<AchievementManager>.Instance.CheckAchievements();
            // We can go direct to dialog since map is same also this is WAY better then start ienumerator 
            Singleton<UIManager>.Instance.DialogUI.ShowDialog(dialog);
        }
        else
        {
            //Destroy old DieFx since we have a new board
            GameObject DieGO = GameObject.Find("DieFXRoot");
            if (DieGO != null)
            {
                // The old death effects root is destroyed before the new board is built.
                Destroy(DieGO);
            }

            // The board is rebuilt first; StartLoadedDialog then shows it and grants the rewards.
            LoadMapFromDialog(dialog, MapGenerator.GetCurrentDifficulty());
            StartLoadedDialog();
        }

        SaveGameManager.SaveCurrentDialog();
    }

    /// <summary>
    /// Checks the Dialog request for Goto tag and replaces the dialog
    /// </summary>
    public Dialog_Holder ParseGotoInDailog(Dialog_Holder dialog, bool modifySaveFile = false)
    {
        // {GotoTag_X} jumps to the sub-dialog of the current encounter whose Tag is X;
        // "{GotoTag_cave} text" searches for cave. An unknown tag logs and keeps the dialog as it
        // is.
        if (dialog.MainText.StartsWith("{GotoTag_", true))
        {
            string searchTag = dialog.MainText.Substring(9, dialog.MainText.IndexOf('}') - 9);
            var found = CurrentEncounter.GetAllSubDialogs().FirstOrDefault(x => x.Tag == searchTag);

            if (found == null)
            {
                Debug.LogError(CurrentEncounter.EncounterName + "called GotoTag: " + searchTag + " but it is not in the encounter");
            }
            else
            {
                dialog = found;
            }
        }
        else if (dialog.MainText.StartsWith("{Goto_", true))
        {
            int index = dialog.MainText.IndexOf('}');
            if (index < 0)
            {
                Debug.LogError(CurrentEncounter.EncounterName + "{Goto_ does not have a closing bracelet");
            }
            else
            {
                string searchKey = dialog.MainText.Substring(6, index - 6);
                var found = EncounterDatabase.EncounterData[EncounterCategory.EncNxt].FirstOrDefault(x => x.EncounterName == searchKey);
                if (found != null)
                {
                    if (modifySaveFile)
                    {
                        CurrentEncounter = found;
                        SaveGameManager.SaveCurrentEncounter();
                        return GetRandomDialog(found.Dialogs);
                    }
                    else
                    {
                        return found.Dialogs.RandomItem();
                    }
                }
            }
        }

        // A dialog without a Goto prefix, or with a target that is not found, is returned
        // unchanged.
        return dialog;
    }

    public void DialogChoiceSelected(Choice_Holder choice)
    {
        // The choice is stored before anything else so FinishBattle and save loading can continue
        // from it.
        LastChoice = choice;
        GetAndGiveReward(choice.Rewards);

        // Sail leaves the encounter; in builder mode the builder scene is loaded instead of
        // returning to the map.
        if (choice.type == ChoiceTypes.Sail)
        {
            if (GameSettings.ForceEncounterFromBuilder)
            {
                Application.LoadLevel("Story Builder");
            }
            else
            {
                SaveGameManager.Data.LastUsedInhabitant = "çay";
                SaveGameManager.SaveCurrentGameState(UIManager.GameState.Map);
                Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
            }
        }
        else if (choice.type == ChoiceTypes.Dialogue || choice.type == ChoiceTypes.Random3)
        {
            ShowDialog(GetRandomDialog(choice.Dialogs));
        }
        else if (choice.type == ChoiceTypes.Fight) //FIGHT
        {
            // The three fight types differ only in the duel flags: the state switches to Battle,
            // the battle starts, then the choice is saved so a load can resume it.
            SaveGameManager.Data.ThisFightIsDuel = false;
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Battle);

            Singleton<TurnManager>.Instance.StartBattle();
            SaveGameManager.SaveBattleChoice(choice);
        }
        else if (choice.type == ChoiceTypes.Duel)
        {
            SaveGameManager.Data.ThisFightIsDuel = true;
            SaveGameManager.Data.DuelIsFriendly = false;
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Battle);

            Singleton<TurnManager>.Instance.StartBattle();
            SaveGameManager.SaveBattleChoice(choice);
        }
        else if (choice.type == ChoiceTypes.DuelFriendly)
        {
            SaveGameManager.Data.ThisFightIsDuel = true;
            SaveGameManager.Data.DuelIsFriendly = true;
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Battle);

            Singleton<TurnManager>.Instance.StartBattle();
            SaveGameManager.SaveBattleChoice(choice);
        }
        else if (choice.type == ChoiceTypes.GameEnd)
        {
            print("Game end called");
            Singleton<UIManager>.Instance.ShowGameEnd(true);
        }
        else
        {
            // Unhandled choice types log and return the player to the map.
            Debug.LogError("NOT IMPLEMENTED - " + choice.type + " for " + CurrentEncounter.EncounterName);
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
        }
    }


    /// <summary>
    /// Rolls between the configured bounds with one added to the upper bound, and the int cast
    /// makes both ends reachable: range (2, 5) yields 2 to 5. The amount goes to the party, the
    /// ResourceRewards tally and the collected stats. Callers in this class ignore the returned
    /// text.
    /// </summary>
    string GetFragReward()
    {
        Vector2 range = SingletonWithFullInspector<GameSettings>.Instance.FragmentRewardRange;
        int value = (int)RandomGenerator.GetRandomRange(range.x, range.y + 1);
        SingletonWithFullInspector<PartyManager>.Instance.Frag += value;
        ResourceRewards[(int)ResourceTypes.Frag] += value;
        SingletonWithFullInspector<AchievementManager>.Instance.AddResourceCollected(ResourceTypes.Frag, value);
        return "You got " + value.ToString() + " fragment";
    }

    string GetDustReward()
    {
        Vector2 range = SingletonWithFullInspector<GameSettings>.Instance.DustRewardRange;
        int value = (int)RandomGenerator.GetRandomRange(range.x, range.y + 1);
        SingletonWithFullInspector<PartyManager>.Instance.Dust += value;
        ResourceRewards[(int)ResourceTypes.Dust] += value;
        SingletonWithFullInspector<AchievementManager>.Instance.AddResourceCollected(ResourceTypes.Dust, value);
        return "You got " + value.ToString() + " dust";
    }

    string GetRuneReward()
    {
        Vector2 range = SingletonWithFullInspector<GameSettings>.Instance.RuneRewardRange;
        int value = (int)RandomGenerator.GetRandomRange(range.x, range.y + 1);
        SingletonWithFullInspector<PartyManager>.Instance.Rune += value;
        ResourceRewards[(int)ResourceTypes.Rune] += value;
        SingletonWithFullInspector<AchievementManager>.Instance.AddResourceCollected(ResourceTypes.Rune, value);
        return "You got " + value.ToString() + " rune";
    }

    string GetFoodReward()
    {
        Vector2 range = SingletonWithFullInspector<GameSettings>.Instance.FoodRewardRange;
        // Onboarding games raise the minimum to one below the maximum, so range (2, 5) yields 4 or
        // 5.
        float baseValue = SaveGameManager.IsOnBoardingGame() ? range.y - 1 : range.x;
        int value = (int)RandomGenerator.GetRandomRange(baseValue, range.y + 1);
        SingletonWithFullInspector<PartyManager>.Instance.Food += value;
        ResourceRewards[(int)ResourceTypes.Food] += value;
        SingletonWithFullInspector<AchievementManager>.Instance.AddResourceCollected(ResourceTypes.Food, value);
        // One encounter, matched by exact name, also sets the boughtFood variable when food is
        // granted.
        if (CurrentEncounter.EncounterName == "酒馆")
        {
            SaveGameManager.SetEncounterVariable("boughtFood", false);
        }
        return "You got " + value.ToString() + " food";
    }

    /// <summary>
    /// Parses "[Pay_]Type[_Size]" with a four-letter type. "Pay_Food_M" takes the medium food
    /// amount and subtracts it; "Dust_25" adds 25; plain "Frag" is too short to carry a size and
    /// defaults to S.
    /// </summary>
    string GiveResourceReward(string reward)
    {
        bool payment = false;
        if (reward.StartsWith("Pay"))
        {
            reward = reward.Substring(4);
            payment = true;
        }


        ResourceTypes type;
        // Only the first four letters are parsed, ignoring case; an unknown type returns a message
        // and changes nothing.
        if (!Enum<ResourceTypes>.TryParse(reward.Substring(0, 4), out type, true))
        {
            return "Wrong resource type " + reward;
        }


        string size = "S";
        if (reward.Length >= 6)
        {
            size = reward.Substring(5);
        }

        // S, M and L read the pay table and a number is used as is; anything else logs and leaves
        // value at 0.
        int value = 0;
        if (size == "S")
        {
            value = SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[type].Small;
        }
        else if (size == "M")
        {
            value = SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[type].Medium;
        }
        else if (size == "L")
        {
            value = SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[type].Large;
        }
        else
        {
            int val;
            if (int.TryParse(size, out val))
            {
                value = val;
            }
            else
            {
                Debug.LogWarning(CurrentEncounter.EncounterName + ": Reward type not supported! " + reward);
            }
        }

        // Payments go in as negative values, both to the party and to the tally.
        SingletonWithFullInspector<PartyManager>.Instance.AddResource(type, payment ? -value : value);
        ResourceRewards[(int)type] += payment ? -value : value;

        if (payment)
        {
            SingletonWithFullInspector<AchievementManager>.Instance.AddResourceSpend(type, value);
            return "You paid " + value + " " + type.ToStringFast();
        }
        else
        {
            SingletonWithFullInspector<AchievementManager>.Instance.AddResourceCollected(type, value);
            return "You got " + value + " " + type.ToStringFast();
        }
    }

    /// <summary>
    /// Picks which resources to hand out from the spawn flags. Codes: 1 frag and dust, 2 frag and
    /// food, 3 dust and food, 4 frag, 5 dust, 6 food.
    /// </summary>
    void GiveStuffPack()
    {
        int selectedType;

        // When two flags are missing only the remaining resource is given; if no resource spawned
        // at all, this first branch gives dust.
        if (!HasFood && !HasFrag)
        {
            selectedType = 5;
        }
        else if (!HasFood && !HasDust)
        {
            selectedType = 4;
        }
        else if (!HasDust && !HasFrag)
        {
            selectedType = 6;
        }
        else if (HasFrag && HasDust && !HasFood)
        {
            // With exactly one resource missing, the pick is among the combinations that use only
            // the spawned ones; with all three spawned, any code 1 to 6 is rolled.
            selectedType = new[] { 1, 4, 5 }.RandomItem();
        }
        else if (!HasFrag && HasDust && HasFood)
        {
            selectedType = new[] { 3, 5, 6 }.RandomItem();
        }
        else if (HasFrag && !HasDust && HasFood)
        {
            selectedType = new[] { 2, 4, 6 }.RandomItem(); ;
        }
        else
        {
            selectedType = RandomGenerator.GetRandomRange(1, 7);
        }

        if (selectedType == 0 || selectedType == 1 || selectedType == 2 || selectedType == 4)
        {
            GetFragReward();
        }
        if (selectedType == 0 || selectedType == 1 || selectedType == 3 || selectedType == 5)
        {
            GetDustReward();
        }
        // Food is added on top whenever the encounter has no race rewards, so code 4 on a neutral
        // encounter gives both frag and food.
        if (CurrentEncounter.RaceRewardList == null || CurrentEncounter.RaceRewardList.Count == 0 || selectedType == 0 || selectedType == 2 || selectedType == 3 || selectedType == 6)
        {
            GetFoodReward();
        }
    }


    /// <summary>
    /// Grants a list of reward tags. Bracketed groups are first collapsed to one random member,
    /// each tag is then dispatched by prefix, and external rewards are checked at the end. A null
    /// or empty list does nothing.
    /// </summary>
    public void GetAndGiveReward(string[] rewards)
    {
        if (rewards == null || rewards.Length == 0)
        {
            return;
        }

        // ["Frag_S", "(Dust_S", "Food_S)", "Rune"] becomes ["Frag_S", one of Dust_S or Food_S,
        // "Rune"]. A single "(X)" tag opens and closes at once, so X is always kept.
        if (rewards.Any(x => x.StartsWith("(")))
        {
            List<string> newRewards = new List<string>();
            bool insideBrecket = false;
            List<string> choicePicker = new List<string>();
            // Handle optional rewards
            for (int i = 0; i < rewards.Length; i++)
            {
                var curTag = rewards[i];
                if (curTag.StartsWith("("))
                {
                    insideBrecket = true;
                    curTag = curTag.Substring(1);
                }
                if (curTag.EndsWith(")"))
                {
                    //if we were not in optional just add this!
                    choicePicker.Add(curTag.Substring(0, curTag.Length - 1));//remove the brecket
                    newRewards.Add(choicePicker.RandomItem());
                    choicePicker.Clear();
                    insideBrecket = false;
                    continue;
                }
                else if (insideBrecket)
                {
                    choicePicker.Add(curTag);
                }
                else
                {
                    newRewards.Add(curTag);
                }
            }

            rewards = newRewards.ToArray();
        }



        for (int i = 0; i < rewards.Length; i++)
        {
            // Surrounding spaces are trimmed; the prefix tests below mostly ignore case.
            var curReward = rewards[i].Trim();

            // Any tag starting with one of these five prefixes goes to the resource parser, which
            // reads its type and size.
            if (curReward.StartsWith("Frag", StringComparison.CurrentCultureIgnoreCase)
                || curReward.StartsWith("Dust", StringComparison.CurrentCultureIgnoreCase)
                || curReward.StartsWith("Rune", StringComparison.CurrentCultureIgnoreCase)
                || curReward.StartsWith("Food", StringComparison.CurrentCultureIgnoreCase)
                || curReward.StartsWith("Pay_", StringComparison.CurrentCultureIgnoreCase))
            {
                GiveResourceReward(curReward);
            }
            else if (curReward.Equals("StuffPack", StringComparison.CurrentCultureIgnoreCase))
            {
                GiveStuffPack();
            }
            else if (curReward.Equals("AnyPack", StringComparison.CurrentCultureIgnoreCase))
            {
                // AnyPack is skipped only when the encounter has race rewards and no resource
                // spawned.
                if (CurrentEncounter.RaceRewardList == null || CurrentEncounter.RaceRewardList.Count == 0 || HasFood || HasFrag || HasDust)
                {
                    GiveStuffPack();
                }
            }
            else if (curReward.Equals("StandardPack", StringComparison.CurrentCultureIgnoreCase))
            {
                // Categories: 0 and 3 give frag and food, 1 frag only, 2 food only. Without food
                // spawned only frag is given, without frag only food, otherwise one of four is
                // rolled.
                int catagory;
                if (!HasFood)
                {
                    catagory = 1;
                }
                else if (!HasFrag)
                {
                    catagory = 2;
                }
                else
                {
                    catagory = RandomGenerator.GetRandomRange(0, 4);
                }

                if (catagory == 0 || catagory == 1 || catagory == 3) //frag 
                {
                    GetFragReward();
                }

                if (catagory == 0 || catagory == 2 || catagory == 3) //food
                {
                    GetFoodReward();
                }
            }
            else if (curReward.Equals("TunPack", StringComparison.CurrentCultureIgnoreCase))
            {
                // A rune is always given, then frag or dust; the roll is 1 or 2 and frag wins on 1
                // or when no dust spawned.
                GetRuneReward();
                int catagory = RandomGenerator.GetRandomRange(1, 3);
                if (catagory == 1 || !HasDust)
                {
                    GetFragReward();
                }
                else
                {
                    GetDustReward();
                }

            }
            else if (curReward.Equals("MaterialPack", StringComparison.CurrentCultureIgnoreCase))
            {
                // Same scheme as StandardPack with dust in place of food.
                int catagory;
                if (!HasDust)
                {
                    catagory = 1;
                }
                else if (!HasFrag)
                {
                    catagory = 2;
                }
                else
                {
                    catagory = RandomGenerator.GetRandomRange(0, 4);
                }

                if (catagory == 0 || catagory == 1 || catagory == 3)
                {
                    GetFragReward();
                }
                if (catagory == 0 || catagory == 2 || catagory == 3)
                {
                    GetDustReward();
                }
            }
            else if (curReward.Equals("Raise_Hero", StringComparison.CurrentCultureIgnoreCase))
            {
                // In the 04Game scene, rewards of an encounter with an Author are skipped for this
                // and the other guarded tags below.
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    continue;
                }

                var raisedHero = SingletonWithFullInspector<PartyManager>.Instance.RaiseHeroes();

                RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Positive, Localization.Format("{0} has risen back to life", raisedHero.name), raisedHero.Stats.Icon));
            }
            else if (curReward.Equals("Protect_Chosen", StringComparison.CurrentCultureIgnoreCase))
            {
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    continue;
                }

                if (CharPickedByDialog == null)
                {
                    Debug.LogError("Protect_Chosen was given with nobody chosen");
                }
                else
                {
                    SingletonWithFullInspector<PartyManager>.Instance.HasProtection.Add(CharPickedByDialog, true);
                    SingletonWithFullInspector<AchievementManager>.Instance.HeroProtectedCount();
                }
            }
            else if (curReward.Equals("set_dust_limit", StringComparison.CurrentCultureIgnoreCase))
            {
                // Dust is clamped to the carry limit and the dust tally is replaced by the negated
                // excess: dust 130 with limit 100 records -30.
                var diff = SingletonWithFullInspector<PartyManager>.Instance.Dust - SingletonWithFullInspector<GameSettings>.Instance.MaxDustCarryLimit;
                ResourceRewards[(int)ResourceTypes.Dust] = -diff;
                SingletonWithFullInspector<PartyManager>.Instance.Dust = SingletonWithFullInspector<GameSettings>.Instance.MaxDustCarryLimit;
            }
            else if (curReward.Equals("destoy_other_ship", StringComparison.CurrentCultureIgnoreCase) || curReward.Equals("destroy_other_ship", StringComparison.CurrentCultureIgnoreCase))
            {
                Singleton<PlayerShipHandle>.Instance.DestroyLastContactedShip();
            }
            else if (curReward.Equals("Party_Heal", StringComparison.CurrentCultureIgnoreCase))
            {
                // Every party member is set to full health.
                foreach (var item in PartyManager.AllParty)
                {
                    item.CurrentHealth = item.MaxHealth;
                }
                RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Positive, Localization.Get("Party_Heal"), GetDialogChoiceIcon("Heal")));

            }          
            else if (curReward.StartsWith("SetGlobal_", true))
            {
                // Both SetGlobal_ and SetLocal_ write the variable and differ only in the flag
                // passed with it; an empty name is rejected.
                string varName = curReward.Substring(10);
                if (string.IsNullOrEmpty(varName))
                {
                    Debug.LogError("Reward has problem " + curReward);
                    continue;
                }

                // With an Author in the 04Game scene the name gets the author prefix, matching the
                // prefix that has_, count_ and atleast_ add when checking.
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    varName = CurrentEncounter.Author + varName;
                }

                SaveGameManager.SetEncounterVariable(varName, true);
            }
            else if (curReward.StartsWith("SetLocal_", true))
            {
                string varName = curReward.Substring(9);
                if (string.IsNullOrEmpty(varName))
                {
                    Debug.LogError("Reward has problem " + curReward);
                    continue;
                }
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    varName = CurrentEncounter.Author + varName;
                }

                SaveGameManager.SetEncounterVariable(varName, false);
            }
            else if (curReward.StartsWith("RemoveLocal_", true) || curReward.StartsWith("RemoveKey_", true))
            {
                // The name is everything after the first underscore, which covers both prefixes.
                string varName = curReward.Substring(curReward.IndexOf('_') + 1);
                if (string.IsNullOrEmpty(varName))
                {
                    Debug.LogError("Reward has problem " + curReward);
                    continue;
                }
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    varName = CurrentEncounter.Author + varName;
                }
                SaveGameManager.RemoveEncounterVariable(varName);
            }
            else if (curReward.StartsWith("Unlock_", true))
            {
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    continue;
                }

                // The variable is stored under the full tag including Unlock_, while val holds the
                // trimmed name used for lookups below.
                string val = curReward.Substring(7).Trim();
                SaveGameManager.SetEncounterVariable(curReward, true);

                string rewardText = val;
                Sprite iconSprite = null;
                // A name that is not a class is searched among weapons, then trinkets, then misc
                // powers of every main class; a later match overwrites the text and icon of an
                // earlier one.
                if (!Enum<AnimatedClassType>.CheckIfExists(val))
                {
                    //IF not a class then look for weapon or trinket(persona?)

                    foreach (var item in SingletonWithFullInspector<WeaponManager>.Instance.AllWeapons)
                    {
                        if (item.ID == val)
                        {
                            rewardText = Localization.Format("武器解锁 {0}", item.WeaponName);
                            iconSprite = item.WeaponIcon;
                            Singleton<SteamAchievementsHandle>.Instance.UnlockWeapon();
                            break;
                        }
                    }

                    foreach (var item in SingletonWithFullInspector<TraitManager>.Instance.Trinkets)
                    {
                        if (item.ID == val)
                        {
                            rewardText = Localization.Format("饰品解锁 {0}", item.Name);
                            iconSprite = item.Icon;
                            Singleton<SteamAchievementsHandle>.Instance.UnlockTrinket();
                            break;
                        }
                    }

                    foreach (var stat in SingletonWithFullInspector<MainClassHolder>.Instance.MainClassList)
                    {
                        foreach (var item in stat.MiscPowers)
                        {
                            if (item.ID == val)
                            {
                                rewardText = Localization.Format("杂项解锁 {0}", item.Name);
                                iconSprite = item.PowerIcon;
                                break;
                            }
                        }
                    }
                }
                else
                {
                    var characterType = Enum<AnimatedClassType>.Parse(val);
                    // Relies on enum order. Values before DontUse are player classes. DontUse
                    // and later values are companions, which also raise CompanionUnlocked.
                    if (characterType < AnimatedClassType.DontUse)
                    {
                        rewardText = Localization.Format("职业解锁 {0}", MyExtensions.SplitCamelCase(val));
                    }
                    else
                    {
                        rewardText = Localization.Format("同伴解锁 {0}", MyExtensions.SplitCamelCase(val));
                        if (CompanionUnlocked != null)
                        {
                            CompanionUnlocked();
                        }
                    }

                    iconSprite = GetDialogChoiceIcon(MyExtensions.SplitCamelCase(val));
                }

                // This time feeds the 180-second gate in WillLoadUnlockEncounter.
                SaveGameManager.Data.LastUnlockTime = SaveGameManager.TotalPlayTime();

                // Each unlock is listed only once per game.
                if (!SaveGameManager.Data.UnlocksThisGame.Contains(val))
                {
                    SaveGameManager.Data.UnlocksThisGame.Add(val);
                }

                // The unlock is saved immediately, before achievements are checked.
                SaveGameManager.Save();
                SingletonWithFullInspector<AchievementManager>.Instance.ForceCheckAchivements();
                RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Unlock, rewardText, iconSprite, 0, 12));
                AnalyticsManager.SendUnlock(val);
            }
            else if (curReward.StartsWith("Companion_", true))
            {
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    continue;
                }

                // The class is resolved from the text after Companion_; the reward entry is added
                // only when AddCompanion returns a character.
                string val = curReward.Substring(10);
                if (string.IsNullOrEmpty(val))
                {
                    Debug.LogError("Reward has problem " + curReward);
                    continue;
                }

                var character = CharacterManager.GetCharacterByString(val);
                var addedCharacter = SingletonWithFullInspector<PartyManager>.Instance.AddCompanion(character);

                if (addedCharacter != null)
                {
                    val = val.SplitCamelCase();
                    string rewardText = Localization.Format("{0} has joined your party!", val);
                    RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Positive, rewardText, GetDialogChoiceIcon(val)));
                }
            }
            else if (curReward.StartsWith("RemoveCompanion", true))
            {
                // RemoveCompanion with no suffix removes a random one. RemoveCompanion_2 names the
                // class of the second companion when at least two exist; with fewer, the digits
                // are passed on unchanged, and any other suffix is passed as the class name.
                var tags = curReward.Split('_');
                string compName = "Random";

                if (tags.Length >= 2)
                {
                    compName = tags[1];
                    int ind;
                    if (int.TryParse(compName, out ind))
                    {
                        if (SingletonWithFullInspector<PartyManager>.Instance.Companions.Count >= ind)
                        {
                            compName = SingletonWithFullInspector<PartyManager>.Instance.Companions[ind-1].Stats.charClassNew.ToStringFast();
                            
                        }
                    }
                }


                var comp = SingletonWithFullInspector<PartyManager>.Instance.RemoveRandomCompanion(compName);
                // With nobody to remove the tag logs and grants nothing.
                if (comp == null)
                {
                    Debug.LogError("No compainion left to remove for " + curReward);
                    continue;
                }

                string companion = comp.Stats.ClassAsString.SplitCamelCase();
                string rewardText = Localization.Format("{0} has left your party!", companion);
                RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Negative, rewardText, GetDialogChoiceIcon(companion)));
            }
            else if (curReward.StartsWith("Quest_", true))
            {
                // The quest is looked up with the author flag whenever the encounter's Author is
                // set.
                string val = curReward.Substring(6).Trim();
                if (string.IsNullOrEmpty(val))
                {
                    Debug.LogError("Reward has problem " + curReward);
                    continue;
                }
              
                GiveQuestByName(val, !string.IsNullOrEmpty(CurrentEncounter.Author));
                SingletonWithFullInspector<AchievementManager>.Instance.TakeQuestCount();
                RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Quest, Localization.Format("{0} quest added!", val.SplitCamelCase()), null, 0, -42));
            }
            else if (curReward.StartsWith("QuestToShip:", true))
            {
                // Format QuestToShip:Ship:Quest. "QuestToShip:Guild_Ship_Alpha:FindMap" strips to
                // ship Alpha, parsed as ShipPrefType, and quest FindMap.
                string val = curReward.Substring(12);
                if (string.IsNullOrEmpty(val))
                {
                    Debug.LogError("Reward has problem " + curReward);
                    continue;
                }
                var index = val.IndexOf(':');

                string DesiredShip = val.Substring(0, index);
                DesiredShip = DesiredShip.Replace("Guild_Ship_", string.Empty).Replace("_Ship", string.Empty);
                string questName = val.Substring(index + 1).Trim();

                ShipPrefType ShipCatagory;
                if (Enum<ShipPrefType>.TryParse(DesiredShip, out ShipCatagory))
                {
                    GiveQuestToShip(questName, ShipCatagory);
                    RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Quest, Localization.Format("{0} quest added!", questName.SplitCamelCase()), null, 0, -42));
                }
                else
                {
                    Debug.LogError("Reward Race has problem " + curReward);
                }
            }
            else if (curReward.StartsWith("QuestbyShip_", true))
            {
                // Format QuestbyShip_Ship_Quest: the ship is the text before the first underscore,
                // so "QuestbyShip_Alpha_FindMap" gives ship Alpha and quest FindMap.
                string details = curReward.Substring(12);
                if (string.IsNullOrEmpty(details))
                {
                    Debug.LogError("Reward has problem " + curReward);
                    continue;
                }

                var index = details.IndexOf('_');
                string DesiredShip = details.Substring(0, index);
                DesiredShip = DesiredShip.Replace("Guild_Ship_", string.Empty).Replace("_Ship", string.Empty);

                string questName = details.Substring(index + 1).Trim();
                ShipPrefType ShipCatagory;
                if (Enum<ShipPrefType>.TryParse(DesiredShip, out ShipCatagory))
                {
                    GiveQuestByNameByShip(questName, ShipCatagory);
                }
                else
                {
                    Debug.LogError("Reward Race has problem " + curReward);
                }
            }
            else if (curReward.StartsWith("QuestRace_", true))
            {
                // Human stands for neutral quests in GiveQuestByRace.
                string QuestRace = curReward.Substring(10);
                Race targetRace = Race.Human;
                if (!Enum<Race>.TryParse(QuestRace, out targetRace))
                {
                    Debug.LogError("Reward has problem " + curReward);
                    continue;
                }

                GiveQuestByRace(targetRace);
                string rewardText = Localization.Get("QuestToRace_" + targetRace.ToStringFast());
                RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Quest, Localization.Format("{0} quest added!", rewardText), null, 0, -42));
            }
            else if (curReward.StartsWith("Upgrade_", true))
            {
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    continue;
                }

                // The upgrade is applied to the party first, then recorded in the save.
                string val = curReward.Substring(8);
                HandleUpgradeReward(val);
                SaveGameManager.AddUpgrade(val);
            }            
            else if (curReward.StartsWith("Reputation_", true))
            {
                // "Reputation_Troll_M" adds the medium amount to that race. An unknown or missing size logs
                // and falls back to the small amount.
                var tags = curReward.Split('_');
                Race race = Race.Human;
                if (!Enum<Race>.TryParse(tags[1], out race))
                {
                    Debug.LogError("Reward has wrong race " + curReward);
                    continue;
                }

                string count = tags.Length > 2 ? tags[2] : string.Empty;
                float rep = SingletonWithFullInspector<GameSettings>.Instance.ReputationRewardSmall;
                if (count.Equals("S", StringComparison.CurrentCultureIgnoreCase))
                {
                    rep = SingletonWithFullInspector<GameSettings>.Instance.ReputationRewardSmall;
                }
                else if (count.Equals("M", StringComparison.CurrentCultureIgnoreCase))
                {
                    rep = SingletonWithFullInspector<GameSettings>.Instance.ReputationRewardMedium;
                }
                else if (count.Equals("L", StringComparison.CurrentCultureIgnoreCase))
                {
                    rep = SingletonWithFullInspector<GameSettings>.Instance.ReputationRewardLarge;
                }
                else
                {
                    Debug.LogError(curReward + ": Reward has no _S _M or _L ");
                }

                SingletonWithFullInspector<PartyManager>.Instance.AddReputation(race, rep);
                RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Positive, Localization.Format("{0} Reputation +" + rep, tags[1]), DialogChoiceDic.GetOrDefault(tags[1].ToLower()), -1, 6));
            }
            else if (curReward.StartsWith("Lose_Reputation_", true))
            {
                // Mirrors Reputation_ with one more underscore part: "Lose_Reputation_Troll_L"
                // subtracts the large amount.
                var tags = curReward.Split('_');
                Race race = Race.Human;
                if (!Enum<Race>.TryParse(tags[2], out race))
                {
                    Debug.LogError("Reward has wrong race " + curReward);
                    continue;
                }

                string count = tags.Length > 3 ? tags[3] : string.Empty;
                float rep = SingletonWithFullInspector<GameSettings>.Instance.ReputationRewardSmall;
                if (count.Equals("S", StringComparison.CurrentCultureIgnoreCase))
                {
                    rep = SingletonWithFullInspector<GameSettings>.Instance.ReputationRewardSmall;
                }
                else if (count.Equals("M", StringComparison.CurrentCultureIgnoreCase))
                {
                    rep = SingletonWithFullInspector<GameSettings>.Instance.ReputationRewardMedium;
                }
                else if (count.Equals("L", StringComparison.CurrentCultureIgnoreCase))
                {
                    rep = SingletonWithFullInspector<GameSettings>.Instance.ReputationRewardLarge;
                }
                else
                {
                    Debug.LogError(curReward + ": Reward has no _S _M or _L ");
                }

                SingletonWithFullInspector<PartyManager>.Instance.AddReputation(race, -rep);
                RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Negative, Localization.Format("{0} Reputation -" + rep, tags[2]), DialogChoiceDic.GetOrDefault(tags[2].ToLower()), -2, 5));
            }
            else if (curReward.StartsWith("SetRace_", true))
            {
                // The current island is switched to the parsed race.
                var tags = curReward.Split('_');
                Race race = Race.Human;
                if (!Enum<Race>.TryParse(tags[1], out race))
                {
                    Debug.LogError("Reward has wrong race " + curReward);
                }

                if (MapGenerator.CurrentPlayerIsland != null)
                {
                    MapGenerator.CurrentPlayerIsland.SetToRace(race);
                }

            }
            else if (curReward.StartsWith("giveBeacon_", true))
            {
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    continue;
                }

                // Adds a beacon for the parsed race and a reward entry with a fixed icon.
                var tags = curReward.Split('_');
                Race race = Race.Human;
                if (!Enum<Race>.TryParse(tags[1], out race))
                {
                    Debug.LogError("Reward has wrong race " + curReward);
                }

                SingletonWithFullInspector<PartyManager>.Instance.AddBeacon(race);
                RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Positive, Localization.Get("Beacon has been activated"), DialogChoiceDic.GetOrDefault("fist wristband")));
            }
            else if (curReward.StartsWith("SetIslandTag_", true))
            {
                // Tags the current island; RemoveIslandTag_ clears only the first island carrying
                // the tag.
                MapGenerator.CurrentPlayerIsland.QuestTag = curReward.Substring(13);
            }
            else if (curReward.StartsWith("RemoveIslandTag_", true))
            {
                string tag = curReward.Substring(16);
                var f = SingletonWithFullInspector<MapGenerator>.Instance.IslandList.FirstOrDefault(x => x.QuestTag == tag);
                if (f != null)
                {
                    f.QuestTag = string.Empty;
                }
            }
            else if (curReward.StartsWith("persona_", true))
            {
                // persona_Name or persona_Name_N gives the persona to every party member with
                // value N, or 0 when N is missing or not a number.
                var tags = curReward.Substring(8).Split('_');
                var PersonaName = tags[0];
                var up = SingletonWithFullInspector<TraitManager>.Instance.Personas.FirstOrDefault(x => x.Name == PersonaName);

                if (up != null)
                {
                    int val = 0;
                    if (tags.Length == 2)
                    {
                        int.TryParse(tags[1], out val);
                    }

                    foreach (var item in PartyManager.AllParty)
                    {
                        AchievementManager.GivePersonaToCharacter(up, item, val);
                    }
                    Singleton<SteamAchievementsHandle>.Instance.PersonaGained(PersonaName);
                }
                else
                {
                    Debug.LogError("Persona not found! " + curReward);
                }

            }
            else if (curReward == "ShowSpecialTooltip")
            {
                // Matched exactly, with case, unlike most tags here.
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    continue;
                }
                Singleton<TutorialHandle>.Instance.ShowSpecialBubbleTooltip();
            }
            else if (curReward.StartsWith("Achive_", true))
            {
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    continue;
                }

                var val = curReward.Substring(7);
                Singleton<SteamAchievementsHandle>.Instance.GiveFromReward(val);
            }
            else if (curReward.StartsWith("ClearPersonas_", true))
            {
                if (Application.loadedLevelName == "04Game" && CurrentEncounter != null && CurrentEncounter.Author != null)
                {
                    continue;
                }
                // ClearPersonas_N uses a 1-based member index, where 0 and 1 both mean the first
                // member; an index past the party is ignored.
                var val = curReward.Substring(14);
                int index = 0;
                if (int.TryParse(val, out index))
                {
                    if (index > 0)
                    {
                        index--;
                    }

                    if (PartyManager.AllParty.Count > index)
                    {
                        PartyManager.AllParty[index].ClearAllPersonas();
                        AchievementManager.ClearAchviementGain(PartyManager.AllParty[index]);
                    }
                }
            }

            else
            {
                Debug.LogError(curReward + " not implemented!");
            }
        }


        // External rewards are checked after every batch, including batches granted by an external
        // reward, since that path calls back into this method.
        CheckExternalRewards();
    }

    /// <summary>
    /// Checks external rewards that should trigger automatically and gives the first one that has no sign that they gave before.
    /// </summary>
    public void CheckExternalRewards()
    {
        // At most one new external reward is granted per call. Rewards already given with
        // ActivateEachTime are unmarked once their requirements fail, so they can trigger again
        // later.
        foreach (var item in EncounterDatabase.ExternalRewardList)
        {
            if (!SaveGameManager.CheckExternalRewardGiven(item))
            {
                if (CheckRequirements(item.Requirements))
                {
                    // The reward is marked as given before its tags are granted, so the nested
                    // check does not give it a second time.
                    SaveGameManager.GiveExternalReward(item);
                    print("External Reward triggered : " + item.Rewards);
                    GetAndGiveReward(item.Rewards);
                    break;
                }
            }
            else
            {
                if (item.ActivateEachTime)
                {
                    if (!CheckRequirements(item.Requirements))
                    {
                        SaveGameManager.RemoveExternal(item);
                    }
                }
            }
        }
    }


    /// <summary>
    /// Gives the quest with the given name to a follow up island.
    /// </summary>
    public void GiveQuestByName(string questName, bool useAuthor = false)
    {
        // Looks the quest up, optionally among author quests, and assigns it to a follow-up
        // island; an unknown name only logs.
        Encounter_Holder quest = SingletonWithFullInspector<EncounterDatabase>.Instance.GetQuest(questName, useAuthor);
        if (quest == null)
        {
            Debug.LogError("Quest not found by name " + questName);
            return;
        }

        SetQuest(quest);
    }


    public void GiveQuestByNameByShip(string questName, ShipPrefType ShipCatagory)
    {
        var quest = SingletonWithFullInspector<EncounterDatabase>.Instance.GetQuest(questName, false);
        if (quest == null)
        {
            Debug.LogError("Quest not found by name " + questName);
            return;
        }

        // Ship variants look the quest up the same way but leave placement to MapGenerator.
        SingletonWithFullInspector<MapGenerator>.Instance.GiveQuestByShip(quest, ShipCatagory);
    }


    public void GiveQuestToShip(string questName, ShipPrefType ShipCatagory)
    {
        var quest = SingletonWithFullInspector<EncounterDatabase>.Instance.GetQuest(questName, false);
        if (quest == null)
        {
            Debug.LogError("Quest not found by name " + questName);
            return;
        }

        SingletonWithFullInspector<MapGenerator>.Instance.GiveQuestToShip(quest, ShipCatagory);
    }



    /// <summary>
    /// Human picks a neutral quest; any other race picks encounters whose only reward race is that
    /// race. Requirements are checked in quest mode, which skips flora, race, homeland and island
    /// tags. Returns the quest name, or fixed text when no quest was set.
    /// </summary>
    public string GiveQuestByRace(Race targetRace)
    {
        if (targetRace == Race.Human) //we will give a neutral quest
        {
            var neutralQuests = EncounterDatabase.EncounterData[EncounterCategory.Encounter].Where(x => x.RaceRewardList == null).Where(x => CheckRequirements(x.Requirements, true, x));
            var selectedQuest = GetRandomEncounter(neutralQuests.ToList(), true);
            if (selectedQuest != null)
            {
                SetQuest(selectedQuest, targetRace);
                return selectedQuest.EncounterName;
            }
        }
        else
        {
            var quests = EncounterDatabase.EncounterData[EncounterCategory.Encounter].Where(x => x.RaceRewardList != null && x.RaceRewardList.Count == 1 && x.RaceRewardList.Contains(targetRace) && CheckRequirements(x.Requirements, true, x));
            var selectedQuest = GetRandomEncounter(quests.ToList(), true);
            if (selectedQuest != null)
            {
                SetQuest(selectedQuest, targetRace);
                return selectedQuest.EncounterName;
            }
        }

        return "No Such Quest Found";
    }

    /// <summary>
    /// Puts the quest on the island MapGenerator picks for it and saves all quests. Callers that
    /// pass no race leave QuestRace as Troll.
    /// </summary>
    void SetQuest(Encounter_Holder quest, Race RaceQuest = Race.Troll)
    {
        // Builder mode assigns no quests.
        if (GameSettings.ForceEncounterFromBuilder)
        {
            return;
        }

        IslandHandler followUpIsland = SingletonWithFullInspector<MapGenerator>.Instance.GetFollowUpIslandForEncounter(quest);

        if (followUpIsland == null)
        {
            Debug.LogError("Follow up island returned null..");
            return;
        }

        followUpIsland.SetQuest(quest);
        followUpIsland.QuestRace = RaceQuest;

        SaveGameManager.SaveQuests();
    }

    public void HandleUpgradeReward(string key, bool AddRewardList = true)
    {
        // Keys containing Misc upgrade a utility power; other keys are weapon upgrades shaped
        // ClassName_Type_Quantity.
        if (key.Contains("Misc"))
        {
            //Misc
            var foundpower = PartyManager.GetPowerFromUpgradeKey(key);
            if (foundpower == null)
            {
                Debug.LogError("Power with name " + key + " not found");
                return;
            }

            var list = foundpower.GetUpgradeNoList();

            if (list.Count == 0)
            {
                Debug.LogWarning(key.Replace('_', ' ') + " does not have any upgrades implemented!");
                return;
            }

            // A random upgrade number from the power's list becomes its current upgrade and is
            // stored under the key.
            int no = list.RandomItem();
            SaveGameManager.Data.NumberOfMiscUpgrades++;
            Singleton<SteamAchievementsHandle>.Instance.SendAchivementUnlock("utilityupgraded");
            SingletonWithFullInspector<PartyManager>.Instance.UpgradeDictionary[key] = no;

            foundpower.currentMiscUpgrade = no;
            foundpower.ResetGeneratedTooltip();

            // The save slot is the power's position among Player1's misc powers followed by
            // Player2's: if Player1 has three, Player2's second power is slot 4. Only slots 0 to 5
            // are saved.
            var slot = ((SingletonWithFullInspector<PartyManager>.Instance.Player1.Stats.MiscPowers.Concat(SingletonWithFullInspector<PartyManager>.Instance.Player2.Stats.MiscPowers))).ToArray().IndexOf<Power>(foundpower);
            if (slot == -1 || slot >= 6)
            {
                Debug.LogError("Given upgrade index could not be found");
            }
            else
            {
                SaveGameManager.Data.Miscupgrades[slot] = no;
            }

            string Description = "[b]" + foundpower.Name + "[/b]\n" + Localization.Get(string.Format("Upgrade_{0}_{1}", foundpower.Name, no));
            if (AddRewardList)
            {
                RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Positive, Description, foundpower.PowerIcon));
            }
        }
        else
        {
            // A new weapon key is registered with value 1.
            if (!SingletonWithFullInspector<PartyManager>.Instance.UpgradeDictionary.ContainsKey(key))
            {
                SingletonWithFullInspector<PartyManager>.Instance.UpgradeDictionary.Add(key, 1);
            }

            // The first part of the key must equal one hero's class name; the second is the
            // upgrade type and the third a quantity, 0 if it does not parse.
            var keysplit = key.Split('_');
            CharMainHandle targetPlayer = null;

            if (SingletonWithFullInspector<PartyManager>.Instance.Player1.Stats.charClassNew.ToStringFast() == keysplit[0])
            {
                targetPlayer = SingletonWithFullInspector<PartyManager>.Instance.Player1;
            }
            else if (SingletonWithFullInspector<PartyManager>.Instance.Player2.Stats.charClassNew.ToStringFast() == keysplit[0])
            {
                targetPlayer = SingletonWithFullInspector<PartyManager>.Instance.Player2;
            }
            Singleton<SteamAchievementsHandle>.Instance.SendAchivementUnlock("weaponupgraded");

            if (targetPlayer == null)
            {
                Debug.LogError("Upgrade_" + key + " was called but character could not be found! ");
                return;
            }

            string upgradeType = keysplit[1];
            int quantity = 0;
            int.TryParse(keysplit[2], out quantity);

            var foundupgrade = targetPlayer.CurrentWeapon.GetUpgrade(upgradeType, quantity, targetPlayer);
            if (foundupgrade == null)
            {
                Debug.LogWarning("Upgrade was not found");
            }
            else
            {
                foundupgrade.Key = key;
                bool set = false;
                // A weapon holds one active upgrade per type: a same-type upgrade is replaced and
                // its old key removed from the dictionary and the save, otherwise the new one is
                // appended.
                for (int i = 0; i < targetPlayer.CurrentWeapon.CurrentActiveUpgrades.Count; i++)
                {
                    if (targetPlayer.CurrentWeapon.CurrentActiveUpgrades[i].Type == upgradeType)
                    {
                        SingletonWithFullInspector<PartyManager>.Instance.UpgradeDictionary.Remove(targetPlayer.CurrentWeapon.CurrentActiveUpgrades[i].Key);
                        SaveGameManager.RemoveUpgrade(targetPlayer.CurrentWeapon.CurrentActiveUpgrades[i].Key);
                        targetPlayer.CurrentWeapon.CurrentActiveUpgrades[i] = foundupgrade;
                        set = true;
                        break;
                    }
                }

                if (!set)
                {
                    targetPlayer.CurrentWeapon.CurrentActiveUpgrades.Add(foundupgrade);
                }


                // Health and attack tooltips are recomputed so the upgrade shows at once.
                targetPlayer.CalculateMaxHealth();

                foreach (var item in targetPlayer.Stats.AttackPowers)
                {
                    item.ResetGeneratedTooltip();
                }

                if (AddRewardList)
                {
                    string description = "[b]" + targetPlayer.CurrentWeapon.WeaponName + "[/b]\n" + Localization.Get(string.Format("Upgrade_{0}_{1}_{2}", targetPlayer.CurrentWeapon.WeaponName, upgradeType, foundupgrade.Index));
                    RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Positive, description, targetPlayer.CurrentWeapon.WeaponIcon));
                }
            }
        }
    }

    #region Encounter and Dialog Logic

    /// <summary>
    /// Cleans up the battle, then continues the encounter with a dialog rolled from the last
    /// choice; with no choice or no dialog it returns to the map.
    /// </summary>
    public void FinishBattle()
    {
        Singleton<TurnManager>.Instance.EndBattleCleanUp();

        if (LastChoice == null)
        {
            Debug.Log("FinishBattle LastChoice was null");
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
            return;
        }

        Dialog_Holder afterBattleDialog = GetRandomDialog(LastChoice.Dialogs);
        if (afterBattleDialog == null)
        {
            Debug.Log("FinishBattle AfterBattleDialog was null");
            Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Map);
            return;
        }

        Singleton<UIManager>.Instance.ChangeToState(UIManager.GameState.Dialog);
        // ShowDialog decides whether the board must be rebuilt for the after-battle dialog.
        ShowDialog(afterBattleDialog);
    }

    /// <summary>
    /// Chooses a dialog from a list of dialogs provided according to their chances
    /// </summary>
    Dialog_Holder GetRandomDialog(Dialog_Holder[] list)
    {
        // A single dialog is returned after Goto parsing only, with no requirement or chance
        // check.
        if (list.Length == 0)
        {
            Debug.LogError("GetRandomDialog was called with an empty list");
            return null; //lets hope this does not happen
        }

        if (list.Length == 1)
        {
            return ParseGotoInDailog(list[0]);
        }
        else
        {
            // Gotos are resolved first so the requirements and chances of the target dialogs are
            // the ones checked.
            list = list.Select(x => ParseGotoInDailog(x)).ToArray();

            
            // Requirements are checked against CurrentEncounter, so OnlyOnce and author prefixes
            // refer to the running encounter.
            var neededDialogList = list.Where(x=> CheckRequirements(x.Requirements, false, CurrentEncounter)).ToArray();

            if (neededDialogList.Length == 0)
            {
                Debug.LogError(CurrentEncounter.EncounterName + " : Non of the dialogs's requirements are met. Chosing the first one.");
                return list[0];
            }
                        

            int totalChances = neededDialogList.Sum(x => x.Chance);
            if (totalChances == 0)
            {
                Debug.LogError(CurrentEncounter.EncounterName + " : Dialogs whose requirements were met had 0 chance returning first one");
                return list[0];
            }

            // Weighted pick: chances 2, 0 and 3 total 5 and the roll is 1 to 5; rolls 1 to 2 give
            // the first and 3 to 5 the third, and the zero-chance dialog is never chosen.
            int value = RandomGenerator.GetRandomRange(1, totalChances + 1);

            totalChances = 0;
            for (int i = 0; i < neededDialogList.Length; i++)
            {
                if (neededDialogList[i].Chance == 0)
                {
                    continue;
                }

                totalChances += neededDialogList[i].Chance;
                if (value <= totalChances)
                {
                    return neededDialogList[i];
                }
            }

            string debugString = "The Dailogs's and chances do not match! " + CurrentEncounter.EncounterName;
            Debug.LogError(debugString);
            //return failsafe
            return list[0];
        }
    }

    /// <summary>
    /// Chooses an encounter from a list provided according to their chances
    /// </summary>
    Encounter_Holder GetRandomEncounter(List<Encounter_Holder> list, bool ignoreRequirementCheck = false)
    {
        // An empty or null list falls back to the whole Encounter category with requirement checks
        // switched back on.
        if (list == null || list.Count == 0)
        {
            string name = CurrentEncounter != null ? CurrentEncounter.EncounterName : "Null CurrentEncounter";
            Debug.LogError("The list provided to GetRandomEncounter was empty just getting a random encounter");
            list = EncounterDatabase.EncounterData[EncounterCategory.Encounter];
            ignoreRequirementCheck = false;
        }


        var listForChances = list.ToList();

        if (!ignoreRequirementCheck)
        {
            listForChances = list.Where(x => CheckRequirements(x.Requirements, false, x)).ToList();
        }

        // The current encounter is removed only when another candidate remains and its chance is
        // at most 100, so chances above 100 allow back-to-back repeats.
        if (listForChances.Count > 1 && CurrentEncounter != null && CurrentEncounter.EncounterChance <= 100)
        {
            listForChances.Remove(CurrentEncounter); //dont play this encounter back to back
        }

        // If nothing passes, the unfiltered list is used so a pick is still made.
        if (listForChances.Count == 0)
        {
            Debug.LogError("Not Enough encounters for GetRandomEncounter " + ((list.Count == 0) ? string.Empty : list[0].Encounter_Type.ToString()));
            listForChances = list; // Invalidate the requirements
        }

        int totalChances = listForChances.Sum(x => x.EncounterChance);
        // Weighted pick: chances 10, 30 and 60 give a roll of 1 to 100; 1 to 10 picks the first,
        // 11 to 40 the second and 41 to 100 the third.
        int value = RandomGenerator.GetRandomRange(1, totalChances + 1);

        totalChances = 0;
        for (int i = 0; i < listForChances.Count; i++)
        {
            totalChances += listForChances[i].EncounterChance;
            if (value <= totalChances)
            {
                return listForChances[i];
            }
        }

        string debugString = "Problem with random encounter selection " + SingletonWithFullInspector<BackgroundManager>.Instance.CurrentFlora + " - " + list[0].Encounter_Type;
        Debug.LogError(debugString);
        //return failsafe
        return list[0];
    }

    /// <summary>
    /// Checks for prerequisites, if all Preq are met returns TRUE
    /// Also supports ORed Preqs in the same array by using Brackets
    /// For example: (c_ninja PreqB PreqC) (c_pirate PreqD) PreqE - this is true if
    /// ninja preqs are met, or if pirate preqs are met, and if PreqE is met
    /// 
    /// Do not do things with 2 square brakets for now, I will implement it if I need it
    /// </summary>
    public static bool CheckRequirements(string[] Req, bool ignoreQuestSpesific = false, Encounter_Holder encounter = null)
    {
        // A null or empty list always passes.
        if (Req == null || Req.Length == 0)
        {
            return true;
        }

        bool usingBrackets = false;
        bool lastBracketResult = false;

        foreach (var item in Req)
        {
            var Preq = item;

            // Quest selection passes true here. The "no_" prefix is looked past, so negated m_,
            // race_, homeland and Island_ entries are skipped along with the plain ones; other
            // negated entries keep it and are checked below.
            if (ignoreQuestSpesific)
            {
                var questPreq = Preq;
                if (questPreq.StartsWith("no_"))
                {
                    questPreq = questPreq.Substring(3);
                }

                if (questPreq.StartsWith("m_", true) || questPreq.StartsWith("race_", true) || questPreq.Equals("homeland", StringComparison.CurrentCultureIgnoreCase) || questPreq.StartsWith("Island_", true))
                {
                    continue;
                }
            }

            // A single "(X)" tag both opens and closes a group, so X alone must pass.
            bool endBracket = false;
            if (Preq.StartsWith("("))
            {
                usingBrackets = true;
                Preq = Preq.Substring(1);
            }

            // Once a group member has passed, later members are skipped, but the closing member is
            // still evaluated so the group can be closed.
            if (Preq.EndsWith(")"))
            {
                endBracket = true;
                Preq = Preq.Substring(0, Preq.Length - 1);
            }
            else if (usingBrackets && lastBracketResult)
            {
                //skip this one because we are inside brackets and our bracket result was true
                continue;
            }

            bool result = true;

            // no_ inverts any single check, such as no_c_X.
            if (Preq.StartsWith("no_"))
            {
                result = !CheckPrerequisiteHelper(Preq.Substring(3), encounter);
            }
            else
            {
                result = CheckPrerequisiteHelper(Preq, encounter);
            }

            // Inside a group a failure is remembered instead of returned; the group fails only at
            // its closing tag when no member passed. ["(c_a", "x", "c_b)", "y"] passes if x passes
            // and y passes, even when c_a fails.
            if (usingBrackets)
            {
                if (result)
                {
                    lastBracketResult = true;
                }

                if (endBracket)
                {
                    if (lastBracketResult)
                    {
                        usingBrackets = false;
                        lastBracketResult = false;
                    }
                    else
                    {
                        return false; // we were using brackets but the last one was failed!
                    }
                }
            }
            else if (!result)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Checks different stuff to determine a questline
    /// </summary>
    static bool CheckPrerequisiteHelper(string Preq, Encounter_Holder encounter = null)
    {
        if (string.IsNullOrEmpty(Preq))
        {
            return true; //I dont know why this was passed as ""
        }

        // Trimming lets tags with stray spaces still match.
        Preq = Preq.Trim();

        // c_X: some party member has the class X.
        if (Preq.StartsWith("c_"))
        {
            AnimatedClassType chr = CharacterManager.GetCharacterByString(Preq.Substring(2));
            return PartyManager.AllParty.Any(x => x.Stats.charClassNew == chr);
        }
        else if (Preq.StartsWith("m_", true))
        {
            // m_X: the current flora's name must equal X exactly.
            string FloraType = Preq.Substring(2);
            return SingletonWithFullInspector<BackgroundManager>.Instance.CurrentFlora.ToStringFast() == FloraType;
        }
        else if (Preq.StartsWith("r_", true))
        {
            // r_Type_Size: the party holds at least the S, M or L pay amount or a literal number,
            // with Fragment accepted for Frag. r_Food_M needs the medium food amount.
            Preq = Preq.Replace("Fragment", "Frag");

            ResourceTypes type = ResourceTypes.Frag;
            var tags = Preq.Split(new[] { '_' });
            if (tags.Length != 3)
            {
                Debug.LogError("Wrong requirement type " + Preq);
            }

            if (!Enum<ResourceTypes>.TryParse(tags[1], out type, true))
            {
                Debug.LogError("Wrong requirement type " + Preq);
            }

            string size = tags[2];
            int value = 0;
            if (size == "S")
            {
                value = SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[type].Small;
            }
            else if (size == "M")
            {
                value = SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[type].Medium;
            }
            else if (size == "L")
            {
                value = SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[type].Large;
            }
            else
            {
                int val;
                if (int.TryParse(size, out val))
                {
                    value = val;
                }
                else
                {
                    Debug.LogWarning(Singleton<EncounterManager>.Instance.CurrentEncounter.EncounterName + ": Preq type not supported! " + Preq);
                }
            }

            return SingletonWithFullInspector<PartyManager>.Instance.GetResource(type) >= value;
        }
        else if (Preq.Equals("Party_is_FULL", StringComparison.CurrentCultureIgnoreCase))
        {
            // Full when the companion count reaches the limit.
            return SingletonWithFullInspector<PartyManager>.Instance.MaxNumberOfCompanions <= SingletonWithFullInspector<PartyManager>.Instance.Companions.Count;
        }
        else if (Preq.Equals("Party_of_1", StringComparison.CurrentCultureIgnoreCase))
        {
            return PartyManager.AllParty.Count == 1;
        }
        else if (Preq.StartsWith("MaxPartySize_", StringComparison.CurrentCultureIgnoreCase))
        {
            int size = 0;
            var tags = Preq.Split(new[] { '_' });
            if (tags.Length != 2)
            {
                Debug.LogError("Wrong requirement type " + Preq);
            }

            if (!int.TryParse(tags[1], out size))
            {
                Debug.LogError("Wrong requirement type " + Preq);
            }

            // MaxPartySize_N compares N with the companion limit plus two heroes: a limit of 2
            // matches MaxPartySize_4.
            return SingletonWithFullInspector<PartyManager>.Instance.MaxNumberOfCompanions + 2 == size;
        }
        else if (Preq.Equals("companion_male", StringComparison.CurrentCultureIgnoreCase))
        {

            foreach (var item in SingletonWithFullInspector<PartyManager>.Instance.Companions)
            {
                if (item.Stats.isMale)
                    return true;
            }
            return false;
        }
        else if (Preq.Equals("companion_female", StringComparison.CurrentCultureIgnoreCase))
        {
            foreach (var item in SingletonWithFullInspector<PartyManager>.Instance.Companions)
            {
                if (!item.Stats.isMale)
                    return true;
            }
            return false;
        }
        else if (Preq.Equals("companion_any", StringComparison.CurrentCultureIgnoreCase))
        {
            return SingletonWithFullInspector<PartyManager>.Instance.Companions.Count != 0;
        }
        else if (Preq.Equals("Dead_Hero", StringComparison.CurrentCultureIgnoreCase))
        {
            // True when either hero is dead.
            return SingletonWithFullInspector<PartyManager>.Instance.Player1IsDead || SingletonWithFullInspector<PartyManager>.Instance.Player2IsDead;
        }
        else if (Preq.Equals("Party_All_Protected", StringComparison.CurrentCultureIgnoreCase))
        {
            // True when the protection count equals the party size.
            return PartyManager.AllParty.Count == SingletonWithFullInspector<PartyManager>.Instance.HasProtection.Count;
        }
        else if (Preq.Equals("dust_limit", StringComparison.CurrentCultureIgnoreCase))
        {
            return SingletonWithFullInspector<PartyManager>.Instance.Dust >= SingletonWithFullInspector<GameSettings>.Instance.MaxDustCarryLimit;
        }
        else if (Preq.Equals("unlockPossible", StringComparison.CurrentCultureIgnoreCase))
        {
            print("unlockPossible was called just saying yes for now.");
            // unlockPossible always passes.
            return true;
        }
        else if (Preq.Equals("homeland", StringComparison.CurrentCultureIgnoreCase))
        {
            // homeland needs the island's original race in place and not Human; conquered below
            // needs a different race in place over a non-Human original.
            return MapGenerator.CurrentPlayerIsland.RaceInside == MapGenerator.CurrentPlayerIsland.OriginalRace && MapGenerator.CurrentPlayerIsland.OriginalRace != Race.Human;
        }
        else if (Preq.Equals("conquered", StringComparison.CurrentCultureIgnoreCase))
        {
            return MapGenerator.CurrentPlayerIsland.RaceInside != MapGenerator.CurrentPlayerIsland.OriginalRace && MapGenerator.CurrentPlayerIsland.OriginalRace != Race.Human;
        }        
        else if (Preq.Equals("OnlyOnce", StringComparison.CurrentCultureIgnoreCase))
        {
            // OnlyOnce fails without an encounter to check and passes until LoadCurrentEncounter
            // writes the Once_ marker.
            if (encounter == null)
            {
                return false;
            }
            return !SaveGameManager.HasEncounterVariable("Once_" + encounter.EncounterName);
        }    
        else if (Preq.StartsWith("difficulty_", true))
        {
            // difficulty_N needs exactly N and difficulty_min_N at least N; an unparsable N
            // becomes 0 through TryParse.
            string[] tags = Preq.Split('_');
            int amount = 1;
            if (tags[1] == "min")
            {
                int.TryParse(tags[2], out amount);
                return MapGenerator.GetCurrentDifficulty() >= amount;
            }
            else
            {
                int.TryParse(tags[1], out amount);
                return MapGenerator.GetCurrentDifficulty() == amount;

            }
        }
        else if (Preq.StartsWith("has_", true))
        {
            // has_X checks the variable, with the author prefix for encounters that have an
            // Author.
            var tagVariable = Preq.Substring(4);
            if (encounter != null && encounter.Author != null) { tagVariable = encounter.Author + tagVariable; }
            return SaveGameManager.HasEncounterVariable(tagVariable);
        }
        else if (Preq.StartsWith("count_", true))
        {
            // count_N_Name needs the variable count to equal N and atleast_N_Name at least N; the
            // name is everything after N, so it may contain underscores, as in count_2_seen_cave.
            var otag = Preq.Substring(6);
            int index = otag.IndexOf('_');
            int count = 0;

            if (!int.TryParse(otag.Substring(0, index), out count))
            {
                Debug.LogError(Preq + "doesnt have an integer to count!!");
            }

            string tag = otag.Substring(index + 1);
            if (encounter != null && encounter.Author != null) { tag = encounter.Author + tag; print("User Key asked " + tag); }
            return SaveGameManager.GetVariableCount(tag) == count;
        }
        else if (Preq.StartsWith("atleast_", true))
        {
            var otag = Preq.Substring(8);
            int index = otag.IndexOf('_');
            int count = 0;
            if (!int.TryParse(otag.Substring(0, index), out count))
            {
                Debug.LogError(Preq + "doesnt have an integer to count!!");
            }

            string tag = otag.Substring(index + 1);
            if (encounter != null && encounter.Author != null) { tag = encounter.Author + tag; print("User Key asked " + tag); }
            return SaveGameManager.GetVariableCount(tag) >= count;
        }
        else if (Preq.StartsWith("Upgrade_", true))
        {
            // Upgrade_Key passes when the key is in the upgrade dictionary.
            var All = Preq.Substring(8);
            return SingletonWithFullInspector<PartyManager>.Instance.UpgradeDictionary.ContainsKey(All);
        }
        else if (Preq.StartsWith("t_", true))
        {
            // t_Trait needs some party member with that trait; an unknown trait logs and passes.
            var tags = Preq.Split('_');
            Traits persona;
            if (!Enum<Traits>.TryParse(tags[1], out persona))
            {
                Debug.LogError(Preq + " was asked but we don't have that persona!");
                return true;
            }
            return PartyManager.AllParty.Any(x => x.Stats.TraitList != null && x.Stats.TraitList.ContainsKey(persona));
        }
        else if (Preq.StartsWith("race_", true))
        {
            // race_X compares with the race now on the island; an unknown race logs and passes.
            var tags = Preq.Split('_');
            Race race;
            if (!Enum<Race>.TryParse(tags[1], out race))
            {
                Debug.LogError(Preq + " was asked but we don't have that race!");
                return true;
            }
            return MapGenerator.CurrentPlayerIsland.RaceInside == race;
        }
        else if (Preq.StartsWith("rep_", true))
        {
            // rep_Race_Op_N needs exactly four parts, such as rep_Troll_>=_20; the operator is one
            // of >=, <=, >, < and =, and an unparsable N becomes 0.
            var tags = Preq.Split('_');
            if (tags.Length != 4)
            {
                Debug.LogError("Wrong requirement!! " + Preq);
                return true;
            }

            Race race = Race.Human;
            if (!Enum<Race>.TryParse(tags[1], out race))
            {
                Debug.LogError("Requirement has wrong race " + Preq);
                return true;
            }

            string compareType = tags[2];
            int value = 0;
            if (!int.TryParse(tags[3], out value))
            {
                Debug.LogError("Requirement needs a number after race: " + Preq);
            }

            int currentResource = PartyManager.GetAllienceScore(race);

            if (compareType == ">=")
            {
                return currentResource >= value;
            }
            else if (compareType == "<=")
            {
                return currentResource <= value;
            }
            else if (compareType == ">")
            {
                return currentResource > value;
            }
            else if (compareType == "<")
            {
                return currentResource < value;
            }
            else if (compareType == "=")
            {
                return currentResource == value;
            }
        }
        else if (Preq.StartsWith("poor_", true))
        {
            // poor_Type passes at or below the configured poor limit and rich_Type at or above the
            // rich limit.
            var type = ResourceTypes.Frag;
            if (!Enum<ResourceTypes>.TryParse(Preq.Substring(5), out type, true))
            {
                Debug.LogError("Wrong preq type " + Preq);
            }

            int currentResource = SingletonWithFullInspector<PartyManager>.Instance.GetResource(type);
            GameSettings.RichPoorIndex poor = SingletonWithFullInspector<GameSettings>.Instance.ResourcePoorIndex[type];

            return currentResource <= poor.PoorLimit;
        }
        else if (Preq.StartsWith("rich_", true))
        {
            var type = ResourceTypes.Frag;
            if (!Enum<ResourceTypes>.TryParse(Preq.Substring(5), out type, true))
            {
                Debug.LogError("Wrong preq type " + Preq);
            }

            int currentResource = SingletonWithFullInspector<PartyManager>.Instance.GetResource(type);
            GameSettings.RichPoorIndex poor = SingletonWithFullInspector<GameSettings>.Instance.ResourcePoorIndex[type];

            return currentResource >= poor.RichLimit;
        }
        else if (Preq.StartsWith("AllyAlive", true))
        {
            // AllyAlive needs any AI ally; AllyAlive_3 needs at least three; AllyAlive_Name needs
            // an ally whose class starts with Name. Substring(10) skips the separator after the
            // word.
            if (Singleton<TurnManager>.Instance.AllCharacters == null)
            {
                return false;
            }

            if (Preq.Length != 9)
            {
                int count = 1;
                if (int.TryParse(Preq.Substring(10), out count))
                {
                    return Singleton<TurnManager>.Instance.AllCharacters.Where(x => x.AIAlly).CountAtLeast(count);
                }
                else
                {
                    string ClassName = Preq.Substring(10);
                    return Singleton<TurnManager>.Instance.AllCharacters.Where(x => x.AIAlly && x.Stats.ClassAsString.StartsWith(ClassName, true)).Any();
                }
            }
            else
            {
                return Singleton<TurnManager>.Instance.AllCharacters.Any(x => x.AIAlly);
            }

        }
        else if (Preq.Equals("DuelWasWon", StringComparison.CurrentCultureIgnoreCase))
        {
            return SaveGameManager.Data.DuelWasWon;
        }
        else if (Preq.StartsWith("npc_", true))
        {
            // npc_X looks for exact class X among battle characters and neutrals.
            string aiName = Preq.Substring(4);
            foreach (var item in Singleton<TurnManager>.Instance.AllCharacters.Concat(SingletonWithFullInspector<BattleSetter>.Instance.Neturals))
            {
                if (item.Stats.ClassAsString == aiName)
                {
                    return true;
                }
            }
            return false;
        }
        else if (Preq.StartsWith("persona_", true))
        {
            string PersonaName = Preq.Substring(8);

            // Persona names are compared with their spaces removed, so persona_IronWill matches
            // "Iron Will".
            return PartyManager.AllParty.Any(x => x.CharacterUpgrades.Any(y => y.Name.Replace(" ", string.Empty) == PersonaName));
        }
        else if (Preq.StartsWith("best_", true))
        {
            // best_A_B_C passes when A's count is not below any of the others; ties pass.
            var tags = Preq.Split('_');
            if (tags.Length < 3)
            {
                Debug.LogError( Preq + " needs more parameters");
                return true;
            }

            var count = SaveGameManager.GetVariableCount(tags[1]);

            for (int i = 2; i < tags.Length; i++)
            {
                if (count < SaveGameManager.GetVariableCount(tags[i]))
                    return false;
            }

            return true;
        }
        else if (Preq.StartsWith("teamhas_", true))
        {
            // teamhas_male needs a male member; any other suffix needs a non-male member.
            if (Preq.Equals("teamhas_male", StringComparison.CurrentCultureIgnoreCase))
            {
                return PartyManager.AllParty.Any(x => x.Stats.isMale);
            }
            else
            {
                return PartyManager.AllParty.Any(x => !x.Stats.isMale);
            }
        }
        else if (Preq.StartsWith("AnkhOfProtectionCount_", true))
        {
            // AnkhOfProtectionCount_N needs at least N protected characters; a malformed tag
            // fails.
            var tags = Preq.Split('_');
            int count = 1;
            if (tags.Length != 2 || !int.TryParse(tags[1], out count))
            {
                return false;
            }

            return SingletonWithFullInspector<PartyManager>.Instance.HasProtection.Count >= count;
        }
        else if (Preq.Equals("shipyard", StringComparison.CurrentCultureIgnoreCase))
        {
            return MapGenerator.CurrentPlayerIsland != null && MapGenerator.CurrentPlayerIsland.HasShipYard;
        }
        else if (Preq.StartsWith("CurrentPartySize_", true))
        {
            // These two tags compare exact sizes; a suffix that does not parse falls through to
            // the final log.
            int size = 1;
            if (int.TryParse(Preq.Substring("CurrentPartySize_".Length), out size))
            {
                return PartyManager.AllParty.Count == size;
            }
        }
        else if (Preq.StartsWith("CompanionCount_", true))
        {
            int size = 1;
            if (int.TryParse(Preq.Substring("CompanionCount_".Length), out size))
            {
                return SingletonWithFullInspector<PartyManager>.Instance.Companions.Count == size;
            }
        }

        // Unknown requirements are logged and treated as met.
        Debug.LogError("Not implemented requirement " + Preq);
        return true;
    }

    /// <summary>
    /// Some choices carry no information and go only one way. We check them to hide these
    /// </summary>
    public static bool ChoiceHiddenPreqCheck(Choice_Holder choice)
    {
        // Returns false when a choice's reward chain asks for more than the party can pay, or
        // hands out a race quest already placed on some island; otherwise true.
        IEnumerable<string> Rewards = choice.Rewards;

        // Follows the chain while each step has exactly one dialog and that dialog exactly one
        // choice, gathering every reward on the way, so a payment several dialogs deep still
        // counts.
        while (choice.Dialogs != null && choice.Dialogs.Length == 1)
        {
            var dial = choice.Dialogs[0];

            if (dial.Rewards.Length != 0)
            {
                Rewards = Rewards.Concat(dial.Rewards);
            }

            if (dial.Choices != null && dial.Choices.Length == 1)
            {
                choice = dial.Choices[0];
                if (choice.Rewards.Length != 0)
                {
                    Rewards = Rewards.Concat(choice.Rewards);
                }
            }
            else
            {
                break;
            }
        }

        foreach (var item in Rewards)
        {
            if (item.StartsWith("Pay_", true))
            {
                string reward = item.Substring(4);
                ResourceTypes type = Enum<ResourceTypes>.Parse(reward.Substring(0, 4), true);
                string size = "S";
                if (reward.Length >= 6)
                {
                    size = reward.Substring(5);
                }

                int value = 0;
                // Sizes are compared here without case; a size that is neither a letter nor a
                // number counts as 0 and so is affordable.
                if (size.Equals("s", StringComparison.CurrentCultureIgnoreCase))
                {
                    value = SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[type].Small;
                }
                else if (size.Equals("m", StringComparison.CurrentCultureIgnoreCase))
                {
                    value = SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[type].Medium;
                }
                else if (size.Equals("l", StringComparison.CurrentCultureIgnoreCase))
                {
                    value = SingletonWithFullInspector<GameSettings>.Instance.ResourcePayAmonth[type].Large;
                }
                else
                {
                    int val;
                    if (int.TryParse(size, out val))
                    {
                        value = val;
                    }
                }

                if (SingletonWithFullInspector<PartyManager>.Instance.GetResource(type) < value)
                {
                    return false;
                }

            }
            else if (item.StartsWith("QuestRace_", true))
            {
                string QuestRace = item.Substring(10);
                Race targetRace = Race.Human;
                if (Enum<Race>.TryParse(QuestRace, out targetRace))
                {
                    // A race quest counts as already given when any island holds a quest for that
                    // race.
                    if (SingletonWithFullInspector<MapGenerator>.Instance.IslandList.Any(x => x.QuestRace == targetRace))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Lookup order: the icon dictionary, then a {partyN placeholder resolved to that member's
    /// class name, then power names across weapons and classes; null with a warning otherwise.
    /// </summary>
    public Sprite GetDialogChoiceIcon(string key)
    {
        key = key.ToLower();
        if (DialogChoiceDic.ContainsKey(key))
        {
            return DialogChoiceDic[key];
        }


        if (key.StartsWith("{party"))
        {
            int index = 0;
            // One digit after {party is read as a 1-based member index, so {party2} uses the
            // second member and {party0} the first.
            if (int.TryParse(key.Substring(6, 1), out index))
            {
                if (index > 0)
                {
                    index--;
                }

                if (PartyManager.AllParty.Count > index)
                {

                    return GetDialogChoiceIcon(PartyManager.AllParty[index].Stats.ClassAsString.SplitCamelCase());
                }
            }
        }

        var found = SingletonWithFullInspector<WeaponManager>.Instance.AllWeapons.SelectMany(x => x.AttackPowers).Concat(SingletonWithFullInspector<MainClassHolder>.Instance.MainClassList.Concat(SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList).SelectMany(x => x.AttackPowers.Concat(x.MiscPowers).Concat(x.MovePowers))).FirstOrDefault(x => x.Name != null && x.Name.ToLower() == key);


        if (found != null)
        {
            return found.PowerIcon;
        }

        Debug.LogWarning("Icon not found! " + key);
        return null;
    }

    #endregion

    /// <summary>
    /// This function searches the current encounter's and its sub-dailogs tags and finds the tags that has {...}
    /// which means it (the characters) should say at that dialog again. Usually this its called just after leaving the battle scene.
    /// It returns search locations of zero based indexes(where zero = character 2 holder)
    /// </summary>
    public List<int> GetTheCharactersToTalk()
    {
        // Walks the current dialog and its descendants breadth first, parents before children,
        // collecting the slots named by {...} markers; a marker alone gives 0, and {...}_3 gives
        // 2.
        List<int> Result = new List<int>();

        List<Dialog_Holder> DialogsToSearch = new List<Dialog_Holder>();//these are dialogs whose child dialogs will be searched if needed
        DialogsToSearch.Add(CurrentDialog);

        int dialogIndex = 0;//priority of dialogs to search (parents are more important)

        while (DialogsToSearch.Count != dialogIndex)
        {
            var currentDialog = DialogsToSearch[dialogIndex];

            dialogIndex++;

            // Descendants that change the setting are neither scanned nor expanded, so the search
            // stays on dialogs sharing the current board.
            if (currentDialog != CurrentDialog && currentDialog.Setting != IslandSettings.DontChange) { continue; }

            if (currentDialog.Choices != null)
            {
                foreach (var item in currentDialog.Choices)
                {
                    foreach (var dial in item.Dialogs)
                    {
                        // Dialogs already queued are not added again, so choices leading back to
                        // earlier dialogs do not loop forever.
                        if (!DialogsToSearch.Contains(dial))
                            DialogsToSearch.Add(dial);
                    }
                }
            }

            // Only the first marker in each dialog's text is read.
            int ind = currentDialog.MainText.IndexOf("{...}");
            if (ind >= 0)
            {
                int val = 0;
                if (currentDialog.MainText.Length > ind + 6 && currentDialog.MainText[ind + 5] == '_')
                {
                    if (int.TryParse(currentDialog.MainText[ind + 6].ToString(), out val) && val != 0)
                    {
                        val--;
                    }
                }

                if (!Result.Contains(val))
                    Result.Add(val);
            }
        }

        return Result;
    }
}
