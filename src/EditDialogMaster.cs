/*
 * Drives an editor scene where one story dialog is laid out on a hex map: a background setting and
 * flora, characters standing on hexes, a narrative text and one speech bubble tied to a speaker.
 * InitScene spawns a fixed party, parses the dialog's MainText and Inhabitant strings into
 * characters and a speaker, then starts one background reload that loads the map and repositions
 * everyone. While editing, dropdowns and toggles decide what a hex click does. GoBackToNodeTree
 * writes the scene back into CurrentDialog in the same text formats, and LoadNodeUI tears the
 * scene down on both exit paths.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Google2u;

public class EditDialogMaster : MonoBehaviour
{
    private const int StartingChar = 42;

    public Camera HexCamera;
    public GameObject StoryUIRoot;

    public Dropdown FloraDropDown;
    // Story Setting is used for encounter background image 
    public Dropdown SettingDropdown;
    // Dropdown for available characters like player, enemy, npc, or other object
    public Dropdown CharTypeDropdown;
    /// <summary>
    /// Filled by ChacterTypeChanged for the genre picked in CharTypeDropdown; its entry becomes
    /// SelectedCharName through CharChanged.
    /// </summary>
    public Dropdown CharDropdown;

    /// <summary>
    /// Each of the four toggles selects one StoryMakerMode, and only a switch to on has any effect.
    /// </summary>
    public Toggle Toogle1;
    public Toggle Toogle2;
    public Toggle Toogle3;
    public Toggle Toogle4;
    // All character classes witch can add to the scene
    public GameObject CharacterSelectorRoot;
    public Button BackToNodeButton;
    public Button BackToNodeAndDiscardButton;
    /// <summary>
    /// Name passed to CharacterManager when AddDrop mode places a character; it carries an "NPC" or
    /// "OBJ" prefix for the NPC and object genres.
    /// </summary>
    private string SelectedCharName;

    public GameObject EnemyDialogRoot;
    public GameObject EnemyDialogRootREV;
    /// <summary>
    /// Neither of these two arrays is read in this class.
    /// </summary>
    public UI2DSprite[] DialogSprites;
    public Transform[] DialogCharAttachs;

    /// <summary>
    /// Narrative part of MainText, the text before the "{...}" marker.
    /// </summary>
    public UIInput NarativeText;
    /// <summary>
    /// Speech text for the bubble under EnemyDialogRoot, used when the speaker is on the right
    /// half.
    /// </summary>
    public UIInput Dialog1;
    /// <summary>
    /// Speech text for the bubble under EnemyDialogRootREV, used when the speaker is on the left
    /// half.
    /// </summary>
    public UIInput Dialog2;

    public LoadingCloudHandle cloudHandle;

    public string Inhabitants;
    public string MainText;
    /// <summary>
    /// The earlier dialog whose setting is reused while DontChange is selected, or null otherwise;
    /// set by BackgroundChangeHelp and read by GoBackToNodeTree.
    /// </summary>
    private Dialog_Holder DialogUsedForDontChange;

    /// <summary>
    /// Dialog being edited; InitScene reads it and GoBackToNodeTree writes into it. It must be set
    /// before InitScene for anything beyond the party to be built.
    /// </summary>
    public static Dialog_Holder CurrentDialog;
    /// <summary>
    /// Node of CurrentDialog in the story tree, walked upward by GetPreviousNonDontChangeDialog.
    /// </summary>
    public static StoryBuilderNode CurrentNode;

    /// <summary>
    /// One placed character per hex. The enumeration order of this dictionary is the order used
    /// both for saved Inhabitants lines and for the saved speaker number.
    /// </summary>
    private Dictionary<HexTileHandler, CharMainHandle> CreatedChars = new Dictionary<HexTileHandler, CharMainHandle>();
    // Selected background setting. This is using when DoneButton clicked.
    public IslandSettings BackgroundSetting = IslandSettings.LandingShip;

    public Transform AlignmentRoot;
    /// <summary>
    /// Indices 0 to 14 are fixed here; Awake appends one entry per ObjectTypes row, so index 15 and
    /// up maps to row index minus 15 in ChacterTypeChanged.
    /// </summary>
    private string[] CharacterGenres =
    {
        "Elf", "Orc", "Goblin", "Dwarf",  "Hollow",  "Forsaken", "Everguard", "Undead", "Vorn", "Troll", "Cultist", "Pirate", "Other Humans", "Non Fighting NPC", "General Objects"
    };

    public AlignmentHandler AlignmentPref;

    public StoryMakerMode CurrentMode = StoryMakerMode.AddDrop;
    private bool initInProgress = false;
    /// <summary>
    /// True when the right-side bubble and Dialog1 are active. InitScene and GoBackToNodeTree use
    /// it to choose which input holds the speech.
    /// </summary>
    private bool Dialog1IsUsed = false;

    /// <summary>
    /// Character the speech bubble belongs to, or null when no speech is shown.
    /// </summary>
    private CharMainHandle SpeakerGuy;

    /// <summary>
    /// Vertical world offset above a character at which its alignment widget is placed.
    /// </summary>
    public float AlignmentYFix;

    /// <summary>
    /// Option list of SettingDropdown, so a dropdown index is an index into this array; a dialog
    /// whose setting is not listed loads as index 0.
    /// </summary>
    public static string[] avaibleSettings =
    {
        IslandSettings.LandingShip.ToStringFast(),
        IslandSettings.Village.ToStringFast(),
        IslandSettings.Hills.ToStringFast(),
        IslandSettings.Shore.ToStringFast(),
        IslandSettings.OutdoorConcept1.ToStringFast(),
        IslandSettings.OutdoorConcept2.ToStringFast(),
        IslandSettings.Camp.ToStringFast(),
        IslandSettings.Cave.ToStringFast(),
        IslandSettings.Graveyard.ToStringFast(),
        IslandSettings.Temple.ToStringFast(),
        IslandSettings.Razed.ToStringFast(),
        IslandSettings.Inn.ToStringFast(),
        IslandSettings.Docks.ToStringFast(),
        IslandSettings.House.ToStringFast(),
        IslandSettings.Arena.ToStringFast(),
        IslandSettings.HouseStone.ToStringFast(),
        IslandSettings.BazaarHall.ToStringFast(),
        IslandSettings.BazaarShopMerchant.ToStringFast(),
        IslandSettings.BazaarShopBlacksmith.ToStringFast(),
        IslandSettings.BazaarShopHuntress.ToStringFast(),
        IslandSettings.BazaarShopArtificer.ToStringFast(),
        IslandSettings.BazaarShopEnchanter.ToStringFast(),
        IslandSettings.BazaarShopJeweler.ToStringFast(),
        IslandSettings.BazaarShopRuneforger.ToStringFast(),
        IslandSettings.DontChange.ToStringFast(),
        "RandomSetting"
    };

    private void Awake()
    {
        // Appended after the 15 fixed genres so object rows get dropdown indices from 15 up.
        this.CharacterGenres = CharacterGenres.Concat(Google2u.ObjectTypes.Instance.Rows.Select(x => x._Type)).ToArray();
        HexCamera.enabled = true;
        StoryUIRoot.SetActive(true);

        // Only the first six FloraTypes names are offered, and the dropdown index is cast straight
        // back to FloraTypes in BackgroundChangeHelp.
        FloraDropDown.options = Enum<FloraTypes>.GetStringList().Take(6).Select(x => new Dropdown.OptionData(x)).ToList();
        FloraDropDown.value = 0;
        FloraDropDown.onValueChanged.AddListener(BackgroundChange);

        SettingDropdown.options = avaibleSettings.Select(x => new Dropdown.OptionData(x)).ToList();
        SettingDropdown.value = 0;
        SettingDropdown.onValueChanged.AddListener(BackgroundChange);

        // Static event, so the handler is removed again in OnDestroy.
        HexTileHandler.HexClicked += HexClicked;

        Toogle1.onValueChanged.AddListener(Toogle1Changed);
        Toogle2.onValueChanged.AddListener(Toogle2Changed);
        Toogle3.onValueChanged.AddListener(Toogle3Changed);
        Toogle4.onValueChanged.AddListener(Toogle4Changed);

        CharDropdown.onValueChanged.AddListener(CharChanged);

        CharTypeDropdown.options = CharacterGenres.Select(x => new Dropdown.OptionData(x)).ToList();
        CharTypeDropdown.value = 0;
        CharTypeDropdown.onValueChanged.AddListener(ChacterTypeChanged);

        // Fills CharDropdown and SelectedCharName for the first genre before any click can place a
        // character.
        ChacterTypeChanged(0);
        CharChanged(0);


        BackToNodeButton.onClick.AddListener(GoBackToNodeTree);
        // The discard button skips saving and only tears the scene down.
        BackToNodeAndDiscardButton.onClick.AddListener(LoadNodeUI);
    }

    private void OnDestroy()
    {
        HexTileHandler.HexClicked -= HexClicked;
    }

    // Init cloud animation first to cover any changes, set environment variables, only after that movements can be initalized
    public void InitScene()
    {
        // Blocks BackgroundChange while the dropdown values are set below, so only the single call
        // at the end reloads the map.
        initInProgress = true;
        SetUpPlayers();
        cloudHandle.GoBlackNow();
        if (CurrentDialog != null)
        {
            // A setting missing from avaibleSettings falls back to the first entry.
            int it = avaibleSettings.IndexOf(CurrentDialog.Setting.ToStringFast());
            if (it == -1) it = 0;
            SettingDropdown.value = it;
            // A requirement starting with "m_" names a flora, and the encounter is then locked to
            // it.
            var floraString = StoryBuilderHandle.CurrentEnc.Requirements.FirstOrDefault(x => x.StartsWith("m_"));
            // Unlocked for an encounter without a flora requirement, after one that locked it.
            FloraDropDown.enabled = true;
            if (floraString != null)
            {
                // Removes the "m_" prefix, leaving the flora option text.
                var floreKey = floraString.Substring(2);
                it = FloraDropDown.options.IndexOf(x => x.text == floreKey);
                if (it != -1) FloraDropDown.value = it;
                FloraDropDown.enabled = false;
            }
            // MainText is "narrative{...}speech"; part 0 goes to NarativeText and part 1, when
            // present, is parsed for the speaker below.
            var mainTextVarr = CurrentDialog.MainText.Split(new string[] { "{...}" }, StringSplitOptions.None);
            if (mainTextVarr.Length == 0) NarativeText.value = string.Empty;
            else NarativeText.value = mainTextVarr[0].Trim();

            List<CharMainHandle> createdCharsBySorting = new List<CharMainHandle>();
            // With DontChange the characters come from the earlier dialog whose setting is reused.
            string Inhabitance = CurrentDialog.Setting == IslandSettings.DontChange ? GetPreviousNonDontChangeDialog().Inhabitant : CurrentDialog.Inhabitant;


            // Inhabitant is whitespace separated, one entry per character such as "Class_p12_r_n".
            // The first part is the class name and each later part starts with a letter flag.
            for (int i = 0; i < Inhabitance.Split().Length; i++)
            {
                string item = Inhabitance.Split()[i];
                // if item is a char
                var itemSplit = item.Split('_');
                if (itemSplit.Length == 0 || itemSplit[0].Trim() == string.Empty)
                {
                    continue;
                }

                var newChar = SingletonWithFullInspector<CharacterManager>.Instance.GetCharControllerByString(itemSplit[0], CharacterSide.Enemy, 0, -1);

                if (newChar == null)
                {
                    Debug.LogError("There is no character names " + itemSplit[0]);
                    continue;
                }

                HexTileHandler startingHex = null;
                for (int part = 1; part < itemSplit.Length; part++)
                {
                    char definition = itemSplit[part][0];
                    if (definition == 'p')
                    {
                        // If the digits after 'p' do not parse, int.TryParse sets hexIndex to 0,
                        // so that hex is used.
                        int hexIndex = 8;
                        int.TryParse(itemSplit[part].Substring(1), out hexIndex);
                        startingHex = Singleton<HexManager>.Instance.HexList[hexIndex];
                    }
                    else if (definition == 'r')
                    {
                        // 'r' is written by GoBackToNodeTree when ReverseDirection is false, so
                        // reading it flips the fresh character once.
                        newChar.FlipDirection();
                    }
                    else if (definition == 'n')
                    {
                        newChar.SaveData.CharSide = CharacterSide.Neutral;
                    }
                    else if (definition == 'a')
                    {
                        newChar.SaveData.CharSide = CharacterSide.Player;
                    }
                }
                if (startingHex == null)
                {
                    // Without a 'p' part the character takes the enemy start slot of the same
                    // index as its entry in the split list, so skipped entries still use up a
                    // slot.
                    if (i >= Singleton<HexManager>.Instance.EnemyPositions.Length)
                    {
                        Debug.LogError("Too many characters not enough hex.");
                        Destroy(newChar.gameObject);
                        continue;
                    }
                    else
                    {
                        startingHex = Singleton<HexManager>.Instance.HexList[Singleton<HexManager>.Instance.EnemyPositions[i]];
                    }
                }
                // The dictionary is keyed by hex, so of two inhabitants on the same hex the second
                // is left out.
                if (CreatedChars.ContainsKey(startingHex))
                {
                    Destroy(newChar.gameObject);
                    continue;
                }
                // Placed now, but the map is only loaded by BackgroundChange at the end, where
                // MovePlayers teleports these characters again.
                newChar.TeleportToHex(startingHex);
                CreatedChars.Add(startingHex, newChar);
                createdCharsBySorting.Add(newChar);
            }

            // Switching this toggle on moves the editor into Story mode through Toogle2Changed.
            if (createdCharsBySorting.Any()) Toogle2.isOn = true;

            if (mainTextVarr.Length == 2)
            {
                int CharId = 0;
                string speech = mainTextVarr[1];
                // A speech starting with "_" names its speaker as a 1-based number or as a
                // character name, ended by the first space, newline or tab. Example: "_2\nHello"
                // gives charSpeaker "2", CharId 1 and speech "Hello".
                if (speech[0] == '_')
                {
                    int charSpeakerInText = speech.IndexOfAny(new char[] { ' ', '\n', '\t' });
                    string charSpeaker;
                    if (charSpeakerInText == -1)
                    {
                        charSpeaker = speech.Substring(1);
                    }
                    else
                    {
                        charSpeaker = speech.Substring(1, charSpeakerInText - 1);
                    }
                    if (!int.TryParse(charSpeaker, out CharId))
                    {
                        // A name is matched against the spawned objects' names, and the speech is
                        // taken after the first newline; with no newline IndexOf returns -1, so
                        // the whole string is kept.
                        for (int j = 0; j < createdCharsBySorting.Count; j++)
                        {
                            CharMainHandle charMainHandle = createdCharsBySorting[j];
                            if (charMainHandle != null && charMainHandle.name == charSpeaker)
                            {
                                CharId = j;
                                speech = speech.Substring(speech.IndexOf('\n') + 1).Trim();
                                break;
                            }
                        }
                    }
                    else
                    {
                        // Stored numbers are 1-based, so "_1" selects the first created character.
                        CharId--;
                        speech = speech.Substring(charSpeaker.Length + 1).Trim();
                    }
                }
                // Without a speaker marker CharId stays 0 and the first created character speaks.
                // A number past the list only logs an error, and the text still goes into
                // whichever input Dialog1IsUsed points at.
                if (createdCharsBySorting.Count > CharId)
                {
                    if (CharId < 0) CharId = 0;
                    SetSpeakerToChar(createdCharsBySorting[CharId]);
                }
                else
                {
                    Debug.LogError("SpeakerPos is out of bounds");
                }

                if (Dialog1IsUsed)
                {
                    Dialog1.text = speech;
                }
                else
                {
                    Dialog2.text = speech;
                }
            }
        }
        initInProgress = false;
        // The single map reload after setup; it also calls MovePlayers to place the party and all
        // created characters on the new map.
        BackgroundChange(0);
    }

    // This is executed when a DoneButton is clicked.
    private void GoBackToNodeTree()
    {
        Singleton<StoryBuilderMasterHandle>.Instance.NodeBuilderScene.CreateSavePoint();
        // Characters that MovePlayers parked off the map have no CurrentHex. They are dropped
        // here, before the speaker index and Inhabitants are built, so they are neither saved nor
        // counted, and destroyed, as LoadNodeUI destroys only those CreatedChars still holds.
        foreach (var itemToBeRemoved in CreatedChars.Where(x => x.Value.CurrentHex == null).Select(x => x.Key).ToArray())
        {
            // Characters that MovePlayers parked on a disabled hex are removed before anything is
            // serialized.
            Destroy(CreatedChars[itemToBeRemoved].gameObject);
            CreatedChars.Remove(itemToBeRemoved);
        }
        string dialogText = Dialog1IsUsed ? Dialog1.value : Dialog2.value;
        // An empty bubble or the "Text Here" placeholder saves only the narrative text.
        if (SpeakerGuy != null && dialogText != string.Empty && dialogText != "Text Here")
        {
            // The speaker is saved as its 1-based position in CreatedChars.Values, which is the
            // same order used for the Inhabitants lines below. Example: the third entry speaking
            // gives "narrative\n{...}_3\nspeech".
            this.MainText = NarativeText.value.Trim() + "\n{...}_" + (CreatedChars.Values.ToArray().IndexOf(SpeakerGuy) + 1) + "\n" + dialogText;
        }
        else
        {
            this.MainText = NarativeText.value.Trim();
        }

        Inhabitants = string.Empty;
        foreach (var item in CreatedChars)
        {
            if (Inhabitants != string.Empty) Inhabitants += "\n";
            // Each line has the form Class_pIndex, then "_r" when not reversed, then "_n" for
            // neutral or "_a" for player side, so InitScene can read it back.
            Inhabitants += item.Value.Stats.ClassAsString + "_p" + item.Key.Index;
            if (!item.Value.SaveData.ReverseDirection) Inhabitants += "_r";
            if (item.Value.SaveData.CharSide == CharacterSide.Neutral)
            {
                Inhabitants += "_n";
            }
            else if (item.Value.SaveData.CharSide == CharacterSide.Player)
            {
                Inhabitants += "_a";
            }
        }
        CurrentDialog.MainText = MainText;
        CurrentDialog.Inhabitant = Inhabitants;
        // With DontChange chosen, an unchanged cast is stored as empty so it keeps being
        // inherited. A changed cast instead stores the reused setting, and an empty cast leaves
        // Setting as it was.
        if (DialogUsedForDontChange != null)
        {
            if (Inhabitants != string.Empty)
            {
                if (Inhabitants == DialogUsedForDontChange.Inhabitant)
                {
                    CurrentDialog.Inhabitant = string.Empty;
                }
                else
                {
                    CurrentDialog.Setting = DialogUsedForDontChange.Setting;
                }
            }
        }
        else
        {
            CurrentDialog.Setting = BackgroundSetting;
        }
        LoadNodeUI();
    }

    private void LoadNodeUI()
    {
        // Runs both after saving and for discard, so all spawned party members and placed
        // characters are destroyed and the bubbles hidden before returning to the node tree.
        foreach (var item in PartyManager.AllParty)
        {
            Destroy(item.gameObject);
        }
        PartyManager.AllParty.Clear();
        foreach (var item in CreatedChars)
        {
            Destroy(item.Value.gameObject);
        }
        CreatedChars.Clear();
        SpeakerGuy = null;
        EnemyDialogRoot.SetActive(false);
        EnemyDialogRootREV.SetActive(false);
        Singleton<StoryBuilderMasterHandle>.Instance.GoBackToUI();
    }

    private void SetUpPlayers()
    {
        // Rebuilds the fixed preview party of Fighter and Cleric as Player1 and Player2, then two
        // companions, all listed in AllParty so MovePlayers places them and LoadNodeUI destroys
        // them.
        PartyManager.AllParty.Clear();
        // LoadNodeUI destroyed the companions of the last opening.
        SingletonWithFullInspector<PartyManager>.Instance.Companions.Clear();
        CharMainHandle item = SingletonWithFullInspector<CharacterManager>.Instance.GetCharControllerByClass(AnimatedClassType.Fighter, CharacterSide.Player, 0, -1);
        SingletonWithFullInspector<PartyManager>.Instance.Player1 = item;
        PartyManager.AllParty.Add(item);
        item = SingletonWithFullInspector<CharacterManager>.Instance.GetCharControllerByClass(AnimatedClassType.Cleric, CharacterSide.Player, 0, -1);
        SingletonWithFullInspector<PartyManager>.Instance.Player2 = item;
        PartyManager.AllParty.Add(item);

        item = SingletonWithFullInspector<CharacterManager>.Instance.GetCharControllerByClass(AnimatedClassType.RiftStalker, CharacterSide.Player, 0, -1);
        SingletonWithFullInspector<PartyManager>.Instance.Companions.Add(item);
        PartyManager.AllParty.Add(item);
        item = SingletonWithFullInspector<CharacterManager>.Instance.GetCharControllerByClass(AnimatedClassType.Pyromancer, CharacterSide.Player, 0, -1);
        SingletonWithFullInspector<PartyManager>.Instance.Companions.Add(item);
        PartyManager.AllParty.Add(item);
    }

    // If need place character in correct places
    private void MovePlayers()
    {
        for (int i = 0; i < PartyManager.AllParty.Count; i++)
        {
            var player = PartyManager.AllParty[i];
            // The party always takes the start hexes in AllParty order.
            player.TeleportToHex(Singleton<HexManager>.Instance.GetHexByStartIndex(i, true));
        }
        foreach (var item in CreatedChars)
        {
            // Characters on a hex the new map disables are moved far off screen and lose
            // CurrentHex. They stay in CreatedChars, so a later map may bring them back, unless
            // GoBackToNodeTree drops them first.
            if (item.Key.CurrentHexState == HexState.DisabledFromMap)
            {
                item.Value.transform.position = new Vector3(1000, 0);
                item.Value.CurrentHex = null;
            }
            else
            {
                item.Value.TeleportToHex(item.Key);
            }

        }
    }

    // Change characters in dropdown depending on which race is selected
    private void ChacterTypeChanged(int no)
    {
        var newCat = CharacterGenres[no];
        IEnumerable<string> EnemyChars;
        // Index 13 lists NPC keys with their "NPC" prefix removed; CharChanged adds it back.
        if (no == 13)
        {
            EnemyChars = SingletonWithFullInspector<NpcClassHolder>.Instance.NPCDict.Keys.Select(x => x.ToStringFast()).Where(x => x.StartsWith("NPC")).Select(x => x.Substring(3));
        }
        else if (no == 14)
        {
            // Index 14 lists non-NPC keys that no ObjectTypes row claims, minus their first three
            // characters.
            var objectsText = Google2u.ObjectTypes.Instance.Rows.SelectMany(y => y._Objects.Split('\n')).ToArray();
            EnemyChars = SingletonWithFullInspector<NpcClassHolder>.Instance.NPCDict.Keys.Select(x => x.ToStringFast()).Where(x => !x.StartsWith("NPC")).Except(objectsText).Select(x => x.Substring(3));
        }
        else if(no >= 15)
        {
            // Index 15 and up lists one ObjectTypes row's objects, one per line, minus their first
            // three characters.
            EnemyChars = Google2u.ObjectTypes.Instance.Rows[no-15]._Objects.Split('\n').Select(x => x.Substring(3));
        }
        else
        {
            // Indices 0 to 12 parse the genre name as a Race and list enemy classes of that race.
            Race race = Race.Human;
            Enum<Race>.TryParse(newCat, out race);
            EnemyChars = SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList.Where(x => x.race == race).Select(x => x.charClassNew.ToStringFast());
        }
        // Options are sorted and shown with spaces between camel-case words; CharChanged removes
        // the spaces again.
        CharDropdown.options = EnemyChars.OrderBy(x => x).Select(x => new Dropdown.OptionData(x.SplitCamelCase())).ToList();
        CharDropdown.value = 0;
        CharChanged(0);
    }

    private void BackgroundChange(int no)
    {
        // InitScene sets this flag while it changes dropdown values, which stops a reload for each
        // change.
        if (initInProgress) return;
        StartCoroutine(BackgroundChangeHelp());
    }

    private System.Collections.IEnumerator BackgroundChangeHelp()
    {
        cloudHandle.ShowLoadingScreenFast();
        // The manager gets DontChange until LoadMapFromSetting below passes it the resolved
        // setting.
        SingletonWithFullInspector<BackgroundManager>.Instance.CurrentSetting = IslandSettings.DontChange;
        SingletonWithFullInspector<BackgroundManager>.Instance.CurrentFlora = (FloraTypes)FloraDropDown.value;

        // A dropdown entry that does not parse as an IslandSettings, for example "RandomSetting"
        // if the enum lacks it, loads LandingShip.
        if (!Enum<IslandSettings>.TryParse(avaibleSettings[SettingDropdown.value], out BackgroundSetting)) BackgroundSetting = IslandSettings.LandingShip;
        if (BackgroundSetting == IslandSettings.DontChange)
        {
            // DontChange shows the map of the nearest earlier dialog with a real setting and keeps
            // that dialog for GoBackToNodeTree.
            DialogUsedForDontChange = GetPreviousNonDontChangeDialog();
            BackgroundSetting = DialogUsedForDontChange.Setting;
        }
        else
        {
            DialogUsedForDontChange = null;
        }
        SingletonWithFullInspector<BackgroundManager>.Instance.LoadMapFromSetting(BackgroundSetting, true);

        // Characters are repositioned only after the map is shown, because MovePlayers checks each
        // hex's state on the new map.
        yield return StartCoroutine(SingletonWithFullInspector<BackgroundManager>.Instance.ShowMap());
        MovePlayers();
        cloudHandle.EndLoading();
    }

    private Dialog_Holder GetPreviousNonDontChangeDialog()
    {
        var currentToBacktrack = CurrentNode;
        var currentToBacktrackAsDialog = currentToBacktrack.NodeAsDialog;
        // Steps two levels up per pass, past the Choice node to the dialog before it. The walk
        // stops at the first real setting or at a parent that is not a Choice, in which case a
        // DontChange dialog can be returned.
        while (currentToBacktrackAsDialog.Setting == IslandSettings.DontChange && currentToBacktrack.Parent.ItemType == StoryBuilderNode.NodeType.Choice)
        {
            currentToBacktrack = currentToBacktrack.Parent.Parent;
            currentToBacktrackAsDialog = currentToBacktrack.NodeAsDialog;
        }
        return currentToBacktrackAsDialog;
    }

    // Prepare everything to spawn the character that was selected from dropdowns
    private void CharChanged(int no)
    {
        // Removes the display spaces and restores the prefix that ChacterTypeChanged removed:
        // "NPC" for genre 13 and "OBJ" for 14 and up.
        SelectedCharName = CharDropdown.options[no].text.Replace(" ", string.Empty);
        if (CharTypeDropdown.value == 13) SelectedCharName = "NPC" + SelectedCharName;
        else if (CharTypeDropdown.value > 13) SelectedCharName = "OBJ" + SelectedCharName;
    }

    // Change StoryMaker speaker character or set NPC character or remove it.
    private void HexClicked(HexTileHandler hex)
    {
        // Disabled hexes ignore clicks in every mode.
        if (hex.CurrentHexState == HexState.DisabledFromMap) return;
        CharMainHandle hexCharacter = CreatedChars.GetOrDefault(hex, null);
        switch (CurrentMode)
        {
            case StoryMakerMode.AddDrop:
                {
                    // AddDrop toggles a character on the hex: hexes with party members are
                    // skipped, an existing character is removed, and an empty hex gets
                    // SelectedCharName.
                    if (PartyManager.AllParty.Any(x => x.CurrentHex == hex)) return;
                    if (hexCharacter != null)
                    {
                        // Removing the speaker also hides its bubble, so no speech points at a
                        // destroyed character.
                        if (hexCharacter == SpeakerGuy)
                        {
                            SpeakerGuy = null;
                            EnemyDialogRoot.SetActive(false);
                            EnemyDialogRootREV.SetActive(false);
                        }
                        Destroy(hexCharacter.gameObject);
                        CreatedChars.Remove(hex);
                    }
                    else
                    {
                        var newchar = SingletonWithFullInspector<CharacterManager>.Instance.GetCharControllerByString(SelectedCharName, CharacterSide.Enemy, 0, -1);
                        newchar.TeleportToHex(hex);
                        CreatedChars.Add(hex, newchar);
                    }
                    break;
                }
            case StoryMakerMode.Story:
                {
                    if (hexCharacter != null)
                    {
                        SetSpeakerToChar(hexCharacter);
                    }
                    break;
                }
            case StoryMakerMode.Reverse:
                {
                    if (hexCharacter != null)
                    {
                        hexCharacter.FlipDirection();
                    }
                    break;
                }
        }
    }

    /// <summary>
    /// Screen position is taken from the character camera and turned into a UI-camera world point;
    /// x above 0.5 uses the right-side bubble and Dialog1, otherwise the left-side bubble and
    /// Dialog2. Dialog1IsUsed records which one for later reads.
    /// </summary>
    private void SetSpeakerToChar(CharMainHandle speaker)
    {
        SpeakerGuy = speaker;
        var newPos = CameraHandles.CharacterCamera.WorldToScreenPoint(speaker.transform.position);
        newPos = CameraHandles.UICamera.ScreenToWorldPoint(newPos);
        newPos.z = 0;
        if (newPos.x > 0.5f)
        {
            EnemyDialogRoot.transform.position = newPos;
            EnemyDialogRoot.SetActive(true);
            EnemyDialogRootREV.SetActive(false);
            Dialog1IsUsed = true;
            UICamera.selectedObject = Dialog1.gameObject;
        }
        else
        {
            EnemyDialogRootREV.transform.position = newPos;
            EnemyDialogRoot.SetActive(false);
            EnemyDialogRootREV.SetActive(true);
            Dialog1IsUsed = false;
            UICamera.selectedObject = Dialog2.gameObject;

        }
    }

    // Toggle buttons for StoryMaker modes
    private void Toogle1Changed(bool isClicked)
    {
        if (isClicked)
        {
            CurrentMode = StoryMakerMode.AddDrop;
            CharacterSelectorRoot.SetActive(true);
            RemoveAlignments();
        }
    }

    private void Toogle2Changed(bool isClicked)
    {
        if (isClicked)
        {
            CurrentMode = StoryMakerMode.Story;
            CharacterSelectorRoot.SetActive(false);
            RemoveAlignments();
        }
    }
    private void Toogle3Changed(bool isClicked)
    {
        if (isClicked)
        {
            CurrentMode = StoryMakerMode.Reverse;
            CharacterSelectorRoot.SetActive(false);
            RemoveAlignments();
        }
    }
    private void Toogle4Changed(bool isClicked)
    {
        if (isClicked)
        {
            CurrentMode = StoryMakerMode.Allignment;
            CharacterSelectorRoot.SetActive(false);
            // Only Allignment mode shows alignment widgets; every other mode clears them.
            FillInAlignment();
        }
    }

    private void FillInAlignment()
    {
        foreach (var item in CreatedChars.Values)
        {
            // One widget per placed character, lifted by AlignmentYFix so it sits above the
            // character on screen.
            var newAlignment = ObjectPoolExtensions.Spawn(AlignmentPref);
            newAlignment.transform.SetParent(AlignmentRoot, false);
            newAlignment.SetUp(item);
            var newPos = CameraHandles.CharacterCamera.WorldToScreenPoint(item.transform.position + Vector3.up * AlignmentYFix);
            newPos = CameraHandles.UICamera.ScreenToWorldPoint(newPos);
            newPos.z = 0;
            newAlignment.transform.position = newPos;
        }
    }

    private void RemoveAlignments()
    {
        // Clears every widget under AlignmentRoot, whatever spawned it.
        for (int i = AlignmentRoot.childCount - 1; i >= 0; i--)
        {
            Destroy(AlignmentRoot.GetChild(i).gameObject);
        }
    }

    /// <summary>
    /// Current StoryMakerMode sets what HexClicked does; Allignment has no click action.
    /// </summary>
    public enum StoryMakerMode
    {
        AddDrop,
        Story,
        Reverse,
        Allignment
    }
}
