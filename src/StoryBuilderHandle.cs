using System.Collections;
using System.Collections.Generic;
using System.Linq;
using FullInspector;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using System;
using Holders;

public class StoryBuilderHandle : MonoBehaviour
{
    #region Componenets

    //TOP
    public StoryFileSelector FileSelector;
    public StoryBuilderNode NodePref;
    public RectTransform NodeRoot;
    /// <summary>
    /// Root node of the tree; it is never destroyed, only set up again by LoadEncounter, and
    /// ClearAll empties its child and line lists.
    /// </summary>
    public StoryBuilderNode NodeStart;
    public Button NewEncounter;
    public Button DeleteEncounter;
    public Button BackToFileSelect;
    public Button ExportButton;
    public Button PlayItButton;
    public PlayCharSelector PlaySelector;
    public Text SavedText;
    public Dropdown EncounterDropdown;

    //MainEditor
    StoryBuilderNode currentNode = null;
    public InputField MainText;
    public InputField DialogText;
    public InputField InhabitantText;
    public Text MainTextDesciption;
    public InputField ChanceText;
    public Dropdown SelectionDropdown;
    public Text WarningText;

    /// <summary>
    /// Y at which Order starts placing nodes; it also enters the content height that Order
    /// computes.
    /// </summary>
    public float StartY;
    private float LastChildY;


    /// <summary>
    /// Static, so it survives this object; LoadAndShowFile reloads it when the reopened pack still
    /// holds it, and LoadEncounter compares against it to skip reloading the same encounter.
    /// </summary>
    public static Encounter_Holder CurrentEnc = null;
    private string CurrentFileName = null;
    /// <summary>
    /// The pack's own list, not a copy, so adding, removing or swapping entries here changes what
    /// gets exported.
    /// </summary>
    private List<Encounter_Holder> Encounters;
    private EncounterPack CurrentPack;


    //Choice Icon Scrollview
    public List<string> MostUsedIcons;
    /// <summary>
    /// Recently chosen icon names, filled from player prefs once in InitChoiceIconSelector and
    /// written back in OnDestroy.
    /// </summary>
    private FixedSizedQueue<string> LastUsedIcons;

    public RectTransform ErrorRoot;
    public Button ErrorPref;

    public NodeHelpScreenHandle HelpScreen;

    public Button EditDialog;
    public Toggle IsQuestToggle;

    public Transform ChoiceSelectRoot;
    public Button ChoiceSelectPref;
    public GameObject ChoiceSelectObject;

    public Button ChangeChoiceIconButton;
    public Image SelectedChoiceIcon;
    public Text SelectedChoiceIconName;

    public Sprite SetSailIcon;

    public GameObject RewardGroupRoot;

    public RectTransform RequirementsListRoot;
    public RectTransform RewardsListRoot;
    public RectTransform ListObjectPref;
    public RequirementSelectorHandle RequirmentSelector;
    public RewardSelectionHandle RewardSelector;
    public Button RequirementEdit;
    public Button RewardEdit;
    public Button UndoButton;
    public Button RedoButton;
    #endregion

    private int lastNode = 1;

    /// <summary>
    /// The 42 is only the stack's starting capacity; nothing here caps how many save points
    /// accumulate.
    /// </summary>
    private static Stack<Encounter_Holder> UndoList = new Stack<Encounter_Holder>(42);

    private static Stack<Encounter_Holder> RedoList = new Stack<Encounter_Holder>();
    /// <summary>
    /// Set after the first text change of an editing session and cleared on end-edit, so one
    /// session of typing yields one undo step.
    /// </summary>
    bool MainTextWasSaved;

    /// <summary>
    /// Set by any save point, undo or redo and cleared by saving or restoring; the new, dropdown
    /// and exit paths ask before discarding when it is set.
    /// </summary>
    private static bool NeedsToBeSaved = false;

    /// <summary>
    /// Clone taken at the last save; RestoreToSavedState prefers it over the undo stack.
    /// </summary>
    private static Encounter_Holder LastSavedState = null;

    /// <summary>
    /// Shows the panel for a file name and loads one encounter: the static CurrentEnc if the pack
    /// still contains it (forced, since it is already current), otherwise the first one, otherwise
    /// a fresh encounter.
    /// </summary>
    public void LoadAndShowFile(string fileName)
    {
        print("StoryBuilderHandle LoadAndShowFile: " + fileName);
        gameObject.SetActive(true);
        CurrentFileName = fileName;
        CurrentPack = EncounterDatabase.Instance.FileSystem[fileName];
        Encounters = CurrentPack.Encounters;
        // Options are built in list order, so a dropdown index is also an index into Encounters.
        EncounterDropdown.options = Encounters.Select(x => new Dropdown.OptionData(x.EncounterName)).ToList();

        if (CurrentEnc != null && Encounters.Contains(CurrentEnc))
        {
            EncounterDropdown.value = Encounters.IndexOf(CurrentEnc);
            LoadEncounter(CurrentEnc, forceRefresh: true);
        }
        else if (Encounters.Count > 0)
        {
            EncounterDropdown.value = 0;
            LoadEncounter(Encounters[0]);
        }
        else
        {
            NewEncounterButtonClick();
        }
    }

    private void Update()
    {
        if (Input.GetKey(KeyCode.LeftControl))
        {
            if (Input.GetKeyDown(KeyCode.Return))
            {
                // Ctrl+Return drops the field's last character, the one the Return press left, and
                // adds a child to the selected node; the text change also reaches MainTextChanged
                // and so the holder.
                MainText.text = MainText.text.Substring(0, MainText.text.Length - 1);
                currentNode.AddChildren();
            }
            else if (Input.GetKeyDown(KeyCode.S))
            {
                SaveCurrentFile();
            }
        }
        else if (Input.GetKey(KeyCode.LeftAlt) && Input.GetKeyDown(KeyCode.Return))
        {
            // Alt+Return adds a sibling by adding a child to the selected node's parent; the root
            // has no parent and nothing happens.
            if (currentNode.Parent != null)
                currentNode.Parent.AddChildren();
        }
        else if (Input.GetKeyDown(KeyCode.Escape))
        {
            ExitToFileSelector();
        }
    }

    private void OnDestroy()
    {
        // Persists the recent icon names under the key that InitChoiceIconSelector reads back.
        if (LastUsedIcons != null)
            CryptoPlayerPrefsX.SetStringArray("StoryLastUsedIcons", LastUsedIcons.ToArray()); //Serilazation
    }

    private void Start()
    {
        print("StoryBuilderHandle Start() called");

        // The line pool must exist before any node spawns or recycles lines.
        NodeStart.LinePref.CreatePool();
        // Cleared on entry; PlayTheEncounter sets it again to start the game on the built
        // encounter.
        GameSettings.ForceEncounterFromBuilder = false;
        NewEncounter.onClick.AddListener(() =>
        {
            // With unsaved changes the user is asked first; on yes the current encounter is
            // restored in the pack before the new one is added.
            if (NeedsToBeSaved)
            {
                Singleton<StoryBuilderMasterHandle>.Instance.AreYouSureHandle.AreYouSure(
                    (obj) =>
                    {
                        if (obj)
                        {
                            RestoreToSavedState();
                            NewEncounterButtonClick();
                        }
                    },
                    "You have unsaved changes.\nDo you want to discard them and create a new encounter?"
                );
            }
            else
                NewEncounterButtonClick();
        });
        ExportButton.onClick.AddListener(() => SaveCurrentFile());

        NodeStart.MainHandle = this;
        currentNode = NodeStart;

        UndoButton.onClick.AddListener(DoUndo);
        RedoButton.onClick.AddListener(DoRedo);

        BackToFileSelect.onClick.AddListener(ExitToFileSelector);

        // Deletion asks every time, removes the encounter from the pack's list and then saves the
        // file at once, so the removal is written without a separate save.
        DeleteEncounter.onClick.AddListener(() =>
        {
            Singleton<StoryBuilderMasterHandle>.Instance.AreYouSureHandle.AreYouSure(
                (obj) =>
                {
                    if (obj)
                    {
                        Encounters.Remove(CurrentEnc);
                        EncounterDropdown.options = Encounters.Select(x => new Dropdown.OptionData(x.EncounterName)).ToList();
                        if (Encounters.Count == 0)
                            NewEncounterButtonClick();
                        else
                        {
                            // The deleted encounter's changes go with it, so the dropdown asks
                            // nothing; it tells only of a changed value: the first encounter is
                            // loaded here when it was already at 0.
                            NeedsToBeSaved = false;
                            EncounterDropdown.value = 0;
                            LoadEncounter(Encounters[0]);
                        }
                        SaveCurrentFile();
                    }
                },
                null
            );
        });

        // arg0 indexes Encounters directly, matching the order the options were built in.
        EncounterDropdown.onValueChanged.AddListener(arg0 =>
        {
            if (NeedsToBeSaved)
            {
                Singleton<StoryBuilderMasterHandle>.Instance.AreYouSureHandle.AreYouSure(
                    (obj) =>
                    {
                        if (obj)
                        {
                            RestoreToSavedState();
                            LoadEncounter(Encounters[arg0]);
                        }
                    },
                    "You have unsaved changes.\nDo you want to discard them and change the current encounter?"
                );
            }
            else
                LoadEncounter(Encounters[arg0]);
        });

        // Both text fields feed the same handler, which rebuilds the holder's text from both
        // fields together.
        MainText.onValueChange.AddListener(MainTextChanged);
        DialogText.onValueChange.AddListener(MainTextChanged);
        // Ending an edit lets the next change create a fresh save point.
        MainText.onEndEdit.AddListener(arg0 => MainTextWasSaved = false);
        DialogText.onEndEdit.AddListener(arg0 => MainTextWasSaved = false);

        // For a dialog the text is the inhabitant and errors are checked again; for a choice the
        // same field sets the icon name.
        InhabitantText.onEndEdit.AddListener(arg0 =>
        {
            if (ChangingSelectedNode) return;

            CreateSavePoint();
            if (currentNode.ItemInside is Dialog_Holder)
            {
                currentNode.NodeAsDialog.Inhabitant = arg0;
                CheckErrors();
            }
            else if (currentNode.ItemInside is Choice_Holder)
            {
                currentNode.NodeAsChoice.IconName = arg0;
            }
        });
        ChanceText.onEndEdit.AddListener(arg0 =>
        {
            if (ChangingSelectedNode) return;

            CreateSavePoint();
            // An empty field gives 0, as the file's reader reads it.
            int value;
            Int32.TryParse(arg0, out value);
            // A parse failure leaves 0 and 0 stays; only a negative value is raised to 1 and shown
            // back, so "-5" becomes 1.
            if (value < 0)
            {
                value = 1;
                ChanceText.text = "1";
            }

            if (currentNode.ItemInside is Dialog_Holder)
            {
                currentNode.NodeAsDialog.Chance = value;
            }
            else if (currentNode.ItemInside is Encounter_Holder)
            {
                (currentNode.ItemInside as Encounter_Holder).EncounterChance = value;
            }
        });
        // The dropdown means the setting for dialogs, the choice type for choices and the category
        // for encounters, so the same index is read three ways.
        SelectionDropdown.onValueChanged.AddListener(arg0 =>
        {
            if (ChangingSelectedNode) return;

            if (currentNode.ItemInside is Dialog_Holder)
            {
                CreateSavePoint();
                // Dialog options are the setting names themselves, so the chosen text is parsed
                // rather than the index cast.
                currentNode.NodeAsDialog.Setting = Enum<IslandSettings>.Parse(SelectionDropdown.options[arg0].text, false, true);
            }
            else if (currentNode.ItemInside is Choice_Holder)
            {
                currentNode.NodeAsChoice.type = (ChoiceTypes)arg0;
                // Type 0 also switches the icon to SetSailIcon; SelectNewIcon makes the save point
                // there, so each branch makes exactly one.
                if (arg0 == 0)
                    SelectNewIcon(SetSailIcon);
                else
                    CreateSavePoint();
            }
            else if (currentNode.ItemInside is Encounter_Holder)
            {
                CreateSavePoint();
                (currentNode.ItemInside as Encounter_Holder).Encounter_Type = (EncounterCategory)arg0;
            }
        });

        PlayItButton.onClick.AddListener(PlayTheEncounter);

        // Opening one selector closes the other, so at most one is shown.
        RequirementEdit.onClick.AddListener(() =>
        {
            RequirmentSelector.SetUp(currentNode.ItemInside);
            RewardSelector.Close();

        });
        RewardEdit.onClick.AddListener(() =>
        {
            RewardSelector.SetUp(currentNode.ItemInside as RewardHolder);
            RequirmentSelector.Close();
        });

        // Hands the dialog and its node to EditDialogMaster through static fields; on return the
        // node is selected again so the panel shows any edited values.
        EditDialog.onClick.AddListener(() =>
        {
            EditDialogMaster.CurrentDialog = currentNode.NodeAsDialog;
            EditDialogMaster.CurrentNode = currentNode;
            Singleton<StoryBuilderMasterHandle>.Instance.GoToMapEdit(() =>
            {
                SelectNode(currentNode);
            });
        });
        // Setting isOn inside SelectNode also lands here: the save point is skipped then because
        // ChangingSelectedNode is set, but the type is still written.
        IsQuestToggle.onValueChanged.AddListener(arg0 =>
        {
            CreateSavePoint();
            CurrentEnc.Encounter_Type = arg0 ? EncounterCategory.Quest : EncounterCategory.Encounter;
        });

        // Takes a save point before the panel opens; picking an icon takes another in
        // SelectNewIcon.
        ChangeChoiceIconButton.onClick.AddListener(() =>
        {
            CreateSavePoint();
            ChoiceSelectObject.SetActive(!ChoiceSelectObject.activeSelf);
        });

        InitChoiceIconSelector();
    }

    /// <summary>
    /// Without unsaved changes it switches straight to the file selector; otherwise only after the
    /// user agrees to discard, which restores the saved state first.
    /// </summary>
    void ExitToFileSelector()
    {
        if (NeedsToBeSaved)
        {
            Singleton<StoryBuilderMasterHandle>.Instance.AreYouSureHandle.AreYouSure(
                (obj) =>
                {
                    if (obj)
                    {
                        RestoreToSavedState();
                        FileSelector.gameObject.SetActive(true);
                        gameObject.SetActive(false);
                    }
                },
                "You have unsaved changes.\nDo you want to discard them and exit?"
            );
        }
        else
        {
            FileSelector.gameObject.SetActive(true);
            gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Rebuilds the requirement rows for the selected node, leaving out empty strings.
    /// </summary>
    void FillRequirements()
    {
        string[] Reqs = currentNode.ItemInside.Requirements;

        //Remove all empties
        Reqs = currentNode.ItemInside.Requirements.Where(x => x != string.Empty).ToArray();

        //Remove all childs
        for (int i = RequirementsListRoot.childCount - 1; i >= 0; i--)
            RequirementsListRoot.GetChild(i).Recycle();

        //Create all Childs
        for (int i = 0; i < Reqs.Length; i++)
        {
            string req = Reqs[i];
            RectTransform NewReq = ListObjectPref.Spawn();
            NewReq.SetParent(RequirementsListRoot, false);
            // Rows sit 22 units apart from 2 units down: index 0 at -2, 1 at -24, 2 at -46.
            NewReq.anchoredPosition = new Vector2(0, -22 * i - 2);
            NewReq.GetChild(0).GetComponent<Text>().text = req;
        }
    }

    /// <summary>
    /// Empty or null input is ignored; otherwise the list goes through ChangeRequirement so the
    /// change is undoable.
    /// </summary>
    public void AddRequirement(string requirement)
    {
        if (string.IsNullOrEmpty(requirement)) return;
        ChangeRequirement(currentNode.ItemInside.Requirements.AddOneToArray(requirement));
    }

    public void ChangeRequirement(string[] NewReqList)
    {
        // The save point comes before the assignment so undo brings back the old list.
        CreateSavePoint();
        currentNode.ItemInside.Requirements = NewReqList;
        CheckErrors();
        FillRequirements();
    }

    /// <summary>
    /// Same layout as FillRequirements, but empty strings are kept and each gets a row; the item
    /// must be a RewardHolder.
    /// </summary>
    void FillRewards()
    {
        string[] Rewards = (currentNode.ItemInside as RewardHolder).Rewards;

        //Remove all childs
        for (int i = RewardsListRoot.childCount - 1; i >= 0; i--)
            RewardsListRoot.GetChild(i).Recycle();

        //Create all Childs
        for (int i = 0; i < Rewards.Length; i++)
        {
            string Reward = Rewards[i];
            RectTransform NewReward = ListObjectPref.Spawn();
            NewReward.SetParent(RewardsListRoot, false);
            NewReward.anchoredPosition = new Vector2(0, -22 * i - 2);
            NewReward.GetChild(0).GetComponent<Text>().text = Reward;
        }
    }

    public void AddReward(string reward)
    {
        if (string.IsNullOrEmpty(reward)) return;
        ChangeReward((currentNode.ItemInside as RewardHolder).Rewards.AddOneToArray(reward));
    }

    /// <summary>
    /// Save point first, then assign, re-check errors and rebuild the rows.
    /// </summary>
    public void ChangeReward(string[] NewReward)
    {
        CreateSavePoint();
        (currentNode.ItemInside as RewardHolder).Rewards = NewReward;
        CheckErrors();
        FillRewards();
    }
    
    /// <summary>
    /// Builds the icon picker once from Start, so its order does not change until the next Start.
    /// </summary>
    void InitChoiceIconSelector()
    {
        if (LastUsedIcons == null)
        {
            // Loaded from player prefs only when the queue does not yet exist.
            LastUsedIcons = new FixedSizedQueue<string>(100);
            string[] lastUsed = CryptoPlayerPrefsX.GetStringArray("StoryLastUsedIcons");
            foreach (string item in lastUsed)
                LastUsedIcons.Enqueue(item);
        }

        // Sorted by how often each name occurs in the recent queue, then by position in
        // MostUsedIcons (unlisted names get 9999 and go last), then by name; with recent
        // ["Sword","Ship","Sword"], Sword comes first and Ship second.
        List<Sprite> list = Singleton<IconListHolder>.Instance.IconList //Create full list
            .OrderByDescending(x => LastUsedIcons.Count(y => y == x.name)) //First icons that we choose most recently
            .ThenBy(x => MostUsedIcons.Contains(x.name) ? MostUsedIcons.IndexOf(x.name) : 9999) //Then icons that are most used in the Game
            .ThenBy(x => x.name).ToList(); //The rest are filterd Alphetically and sorted by name

        foreach (Sprite Icon in list)
        {
            Button Selector = ChoiceSelectPref.Spawn();
            // Per-icon copy captured by the click listener below.
            Sprite icon = Icon;
            Selector.transform.SetParent(ChoiceSelectRoot, false);
            // The button prefab keeps its image at child 1 and its label at child 2.
            Selector.transform.GetChild(1).GetComponent<Image>().sprite = Icon;
            Selector.transform.GetChild(2).GetComponent<Text>().text = Icon.name;
            Selector.onClick.AddListener(() =>
            {
                SelectNewIcon(icon);
                ChoiceSelectObject.SetActive(false);
            });
        }
    }

    /// <summary>
    /// Only a choice node stores the name and counts it as recently used; the preview image and
    /// label change for any node.
    /// </summary>
    private void SelectNewIcon(Sprite NewIcon)
    {
        CreateSavePoint();
        string name = NewIcon.name;
        // SelectNode calls this for every choice it shows, so each selection of a choice also
        // enqueues its icon name.
        if (currentNode.ItemType == StoryBuilderNode.NodeType.Choice)
        {
            currentNode.NodeAsChoice.IconName = name;
            LastUsedIcons.Enqueue(name);
        }
        SelectedChoiceIcon.sprite = NewIcon;
        SelectedChoiceIconName.text = name;
    }

    private void SelectNewIcon(string IconName)
    {
        // The name must match a sprite in IconList; First throws when none does.
        SelectNewIcon(Singleton<IconListHolder>.Instance.IconList.First(x => x.name == IconName));
    }

    /// <summary>
    /// Ignored while SelectNode fills fields; otherwise the trimmed field text goes to the dialog
    /// text, the choice tooltip or the encounter name.
    /// </summary>
    private void MainTextChanged(string arg0)
    {
        if (ChangingSelectedNode) return;
        string currentText = MainText.text.Trim();
        if (currentNode.ItemInside is Dialog_Holder)
        {
            string oldText = currentText;
            // Both fields join with the "{...}" marker that SelectNode and ReadDialog split on:
            // "Hello" and "Hi" give "Hello\n{...}Hi".
            if (DialogText.text != string.Empty)
                oldText += "\n{...}" + DialogText.text.Trim();

            Dialog_Holder dia = currentNode.NodeAsDialog;
            if (dia.MainText != oldText)
            {
                // Only the first change of an editing session makes a save point.
                if (!MainTextWasSaved)
                    CreateSavePoint();
                dia.MainText = oldText;
                MainTextWasSaved = true;
            }
        }
        else if (currentNode.ItemInside is Choice_Holder)
        {
            Choice_Holder cho = currentNode.NodeAsChoice;
            if (cho.ToolTip != currentText)
            {
                if (!MainTextWasSaved)
                    CreateSavePoint();
                cho.ToolTip = currentText;
                MainTextWasSaved = true;
            }
        }
        else
        {
            Encounter_Holder enc = currentNode.ItemInside as Encounter_Holder;
            if (enc.EncounterName != currentText)
            {
                if (!MainTextWasSaved)
                    CreateSavePoint();
                enc.EncounterName = currentText;
                MainTextWasSaved = true;
            }
        }

        // The node's label gets the untrimmed main field only, never the second dialog part.
        currentNode.MainText.text = MainText.text;
    }

    /// <summary>
    /// Adds a named encounter with no dialogs and no requirements to the pack and loads it.
    /// </summary>
    private void NewEncounterButtonClick()
    {
        ClearAll();
        Encounter_Holder newTopLevelEnc = new Encounter_Holder();
        newTopLevelEnc.Dialogs = new Dialog_Holder[0];
        // A counter kept in player prefs numbers the names across sessions: stored 4 gives "...'s
        // adventure 5" and stores 5.
        int lastEncNo = PlayerPrefs.GetInt("LastEncNo", 0) + 1;
        newTopLevelEnc.EncounterName = SteamHandle.PlayerName + "'s adventure " + lastEncNo;
        PlayerPrefs.SetInt("LastEncNo", lastEncNo);
        newTopLevelEnc.Encounter_Type = EncounterCategory.Encounter;
        newTopLevelEnc.Requirements = new string[0];
        Encounters.Add(newTopLevelEnc);
        EncounterDropdown.options = Encounters.Select(x => new Dropdown.OptionData(x.EncounterName)).ToList();
        // With nothing unsaved, a changed value makes the dropdown listener load the new encounter
        // and the call below return early; if the index was already this one, the call below does
        // the load.
        EncounterDropdown.value = EncounterDropdown.options.Count - 1;
        LoadEncounter(newTopLevelEnc);
    }

    /// <summary>
    /// Spawns a pooled node under NodeRoot and gives it to the parent; callers pass sortIt false
    /// during bulk building and lay out once afterwards.
    /// </summary>
    public StoryBuilderNode AddChild(StoryBuilderNode parent, bool sortIt = true)
    {
        StoryBuilderNode child = NodePref.Spawn();
        child.MainHandle = this;
        child.transform.SetParent(NodeRoot, false);
        // Names run Node1, Node2, … and the counter is never reset.
        child.name = "Node" + lastNode++;
        parent.AdoptChild(child);
        if (sortIt)
            Order();
        return child;
    }

    /// <summary>
    /// Arms sibling-link mode for the next SelectNode call; it cancels reparent mode, so only one
    /// mode is pending.
    /// </summary>
    public void NodeWaitingForSibling(StoryBuilderNode waitingNode)
    {
        SiblingWaitingNode = waitingNode;
        ReparentWaitingNode = null;
    }

    /// <summary>
    /// Arms reparent mode for the next SelectNode call and cancels sibling mode.
    /// </summary>
    public void NodeWaitingForReparent(StoryBuilderNode waitingNode)
    {
        ReparentWaitingNode = waitingNode;
        SiblingWaitingNode = null;
    }

    public StoryBuilderNode SiblingWaitingNode;
    public StoryBuilderNode ReparentWaitingNode;
    /// <summary>
    /// Makes field listeners and CreateSavePoint return early while SelectNode writes values into
    /// the panel.
    /// </summary>
    private bool ChangingSelectedNode = false;

    /// <summary>
    /// First resolves a pending link or move onto the clicked node, then shows that node's fields;
    /// which controls show depends on the node type.
    /// </summary>
    public void SelectNode(StoryBuilderNode but)
    {
        RewardSelector.Close();
        RequirmentSelector.Close();

        //Handle Siblings
        if (SiblingWaitingNode != null)
        {
            // A link cannot target the encounter; the pending mode just ends.
            if (but.ItemType != StoryBuilderNode.NodeType.Encounter)
            {
                // Only dialog-to-choice or choice-to-dialog links are made; a same-type click
                // shows a warning, and either way the mode ends.
                if (SiblingWaitingNode.ItemType != but.ItemType)
                {
                    CreateSavePoint();
                    SiblingWaitingNode.AddOutOfOrderPath(but, true);
                    SiblingWaitingNode = null;
                    Order();
                }
                else
                {
                    WarningText.text =
                        "You are trying to connect to a same type. Try connecting dialogs to choices and choices to dialogs.";
                    SiblingWaitingNode = null;
                }
            }
            else 
                SiblingWaitingNode = null;
        }

        if (ReparentWaitingNode != null)
        {
            // Allowed moves: a dialog under a choice or the encounter other than its current
            // parent, or a choice under a dialog; any other click ends the mode with no warning.
            if ((ReparentWaitingNode.Parent != but &&
                 ReparentWaitingNode.ItemType == StoryBuilderNode.NodeType.Dialog &&
                 (but.ItemType == StoryBuilderNode.NodeType.Choice || but.ItemType == StoryBuilderNode.NodeType.Encounter)) ||
                (ReparentWaitingNode.ItemType == StoryBuilderNode.NodeType.Choice &&
                 but.ItemType == StoryBuilderNode.NodeType.Dialog))
            {
                if (ReparentWaitingNode.ItemType != but.ItemType)
                {
                    CreateSavePoint();
                    ReparentWaitingNode.ReparentTo(but);
                    ReparentWaitingNode = null;
                    // The whole encounter is rebuilt from the holders after the move.
                    HandleAfterCloneMath();
                }
                else
                {
                    WarningText.text =
                        "You are trying to reparent to a same type. Try connecting dialogs to choices and choices to dialogs";
                }
            }
            else
                ReparentWaitingNode = null;
        }


        // Stays true until the frame after the fields are filled, see MoveTextEnd_NextFrame. Set after
        // the link or move above, so that their save points are kept.
        ChangingSelectedNode = true;
        currentNode = but;
        if (but.ItemType == StoryBuilderNode.NodeType.Dialog)
        {
            Dialog_Holder dia = but.NodeAsDialog;
            // Text a tag placeholder dialog carries when it points at this dialog.
            string dialogTag = "{GotoTag_" + dia.Tag + "}";

            int parentChoiceDialogCount = 0;
            if (but.Parent.NodeAsChoice != null && but.Parent.NodeAsChoice.Dialogs != null)
                parentChoiceDialogCount = but.Parent.NodeAsChoice.Dialogs.Length;

            // The chance field only matters when a choice can lead to several dialogs: either this
            // dialog's parent choice lists more than one, or some choice elsewhere reaches this
            // dialog through its tag and lists more than one.
            bool multipleChancePossible = parentChoiceDialogCount > 1 ||
                                          CurrentEnc.GetAllSubChoices()
                                              .Where(x => x.Dialogs != null && x.Dialogs.Any(y => y.MainText == dialogTag))
                                              .Any(x => x.Dialogs.Length > 1);

            ChanceText.gameObject.SetActive(multipleChancePossible);
            ChangeChoiceIconButton.gameObject.SetActive(false);
            RewardGroupRoot.SetActive(true);
            InhabitantText.gameObject.SetActive(true);
            DialogText.gameObject.SetActive(true);
            EditDialog.gameObject.SetActive(true);
            IsQuestToggle.gameObject.SetActive(false);
            SelectionDropdown.gameObject.SetActive(true);

            // Empty pieces are dropped, so "Hello\n{...}Hi" gives two parts, but "{...}Hi" gives
            // just "Hi", which lands in the main field.
            string[] dialogParts = dia.MainText.Split(new string[] {"{...}"}, StringSplitOptions.RemoveEmptyEntries);
            if (dialogParts.Length > 0)
            {
                MainText.text = dialogParts[0].Trim();
            }
            else
            {
                MainText.text = string.Empty;
            }
            MainTextDesciption.text = "Narative";
            // The second field is filled only when there are exactly two parts.
            this.DialogText.text = dialogParts.Length == 2 ? dialogParts[1].Trim() : string.Empty;

            FillRequirements();
            FillRewards();
            InhabitantText.text = dia.Inhabitant;
            this.ChanceText.text = dia.Chance.ToString();
            SelectionDropdown.options = EditDialogMaster.avaibleSettings.
                Select(x => new Dropdown.OptionData(x)).ToList();
            int index = EditDialogMaster.avaibleSettings.IndexOf(dia.Setting.ToStringFast());
            // A setting not in the list falls back to the first option.
            if (index == -1)
                index = 0;
            SelectionDropdown.value = index;
        }
        else if (but.ItemType == StoryBuilderNode.NodeType.Choice)
        {
            ChanceText.gameObject.SetActive(false);
            ChangeChoiceIconButton.gameObject.SetActive(true);
            RewardGroupRoot.SetActive(true);
            InhabitantText.gameObject.SetActive(false);
            DialogText.gameObject.SetActive(false);
            EditDialog.gameObject.SetActive(false);
            IsQuestToggle.gameObject.SetActive(false);
            SelectionDropdown.gameObject.SetActive(true);

            Choice_Holder cho = but.NodeAsChoice;
            MainText.text = cho.ToolTip;
            MainTextDesciption.text = "Choice Tooltip";

            FillRequirements();
            FillRewards();
            SelectNewIcon(cho.IconName);
            // Only the first six type names are offered and the value is the enum cast, so the
            // option order must match the enum order.
            SelectionDropdown.options = Enum<ChoiceTypes>
                .GetStringList().Take(6).Select(x => new Dropdown.OptionData(x)).ToList();
            SelectionDropdown.value = (int)cho.type;
        }
        else if (but.ItemType == StoryBuilderNode.NodeType.Encounter)
        {
            ChanceText.gameObject.SetActive(false);
            ChangeChoiceIconButton.gameObject.SetActive(false);
            RewardGroupRoot.SetActive(false);
            InhabitantText.gameObject.SetActive(false);
            DialogText.gameObject.SetActive(false);
            EditDialog.gameObject.SetActive(false);
            SelectionDropdown.gameObject.SetActive(false);
            IsQuestToggle.gameObject.SetActive(true);

            Encounter_Holder enc = but.ItemInside as Encounter_Holder;
            MainText.text = enc.EncounterName;
            MainTextDesciption.text = "Encounter Name";

            FillRequirements();
            // Filled although the chance field stays hidden for encounters.
            ChanceText.text = enc.EncounterChance.ToString();
            IsQuestToggle.isOn = enc.Encounter_Type == EncounterCategory.Quest;

            // Only the first three categories are offered, indexed by the enum value.
            SelectionDropdown.options = Enum<EncounterCategory>.GetStringList().Take(3).Select(x => new Dropdown.OptionData(x)).ToList();
            SelectionDropdown.value = (int)enc.Encounter_Type;
        }
        MainText.ActivateInputField();
        // The caret move and the end of the selection guard wait one frame.
        StartCoroutine(MoveTextEnd_NextFrame());
    }

    IEnumerator MoveTextEnd_NextFrame()
    {
        // Waits one frame before moving the caret.
        yield return 0;
        MainText.MoveTextEnd(false);

        // From here on, field changes count as edits again.
        ChangingSelectedNode = false;
    }

    /// <summary>
    /// Lays the tree out from StartY, draws out-of-order lines, then sizes NodeRoot to fit the
    /// result.
    /// </summary>
    public void Order()
    {
        LastChildY = NodeStart.PlaceSelfAndChildren(StartY);
        NodeStart.PlaceOutofOrderLines();

        // Height is the depth reached plus twice the start offset: with StartY -20 and LastChildY
        // -620 it is 620 + 40 = 660.
        NodeRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, -LastChildY + StartY * -2);
        // Width is the widest node's X plus a 200 unit margin.
        NodeRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, NodeStart.GetMaxX() + 200);
    }

    /// <summary>
    /// Set while LoadEncounter builds the tree so no save points are made during the rebuild.
    /// </summary>
    bool LoadingEncounter = false;
    /// <summary>
    /// Callers call this before changing anything, so the pushed clone is the state to undo to.
    /// </summary>
    public void CreateSavePoint()
    {
        if (ChangingSelectedNode || LoadingEncounter)
            return;
        print("Save created");
        NeedsToBeSaved = true;
        UndoButton.interactable = true;
        UndoList.Push(CurrentEnc.Clone());
        // Any new edit invalidates the redo history.
        RedoList.Clear();
        RedoButton.interactable = false;
    }

    /// <summary>
    /// Puts back, in the pack, the encounter as last saved, or if it was never saved, the bottom of
    /// the undo stack, which is the oldest state kept since it was loaded; it does not rebuild the
    /// view.
    /// </summary>
    void RestoreToSavedState()
    {
        var savePoint = LastSavedState;
        // Pops to the bottom: with states A then B pushed, B is popped and then A, and A is
        // restored.
        if (savePoint == null)
            while (UndoList.Any())
                savePoint = UndoList.Pop();

        if (savePoint != null)
        {
            int index = CurrentPack.Encounters.IndexOf(CurrentEnc);
            CurrentPack.Encounters[index] = savePoint;
        }

        // Both the unsaved flag and the snapshot are cleared even when nothing was restored.
        NeedsToBeSaved = false;
        LastSavedState = null;
    }

    /// <summary>
    /// Moves the live encounter onto the redo stack, swaps the popped clone into its slot in the
    /// pack and rebuilds the view without moving the camera.
    /// </summary>
    void DoUndo()
    {
        if (!UndoList.Any()) return;
        print("Undo Called");
        NeedsToBeSaved = true;
        RedoList.Push(CurrentEnc);
        RedoButton.interactable = true;
        var newEnc = UndoList.Pop();
        int index = CurrentPack.Encounters.IndexOf(CurrentEnc);
        CurrentPack.Encounters[index] = newEnc;
        // If the clone has another EncounterName, LoadEncounter treats it as a switch and empties
        // both stacks.
        LoadEncounter(newEnc, forceRefresh: false, MoveCamera: false);
        // Set after the reload because LoadEncounter may have disabled it.
        UndoButton.interactable = UndoList.Any();
    }

    /// <summary>
    /// Mirror of DoUndo with the two stacks exchanged.
    /// </summary>
    void DoRedo()
    {
        if (!RedoList.Any()) return;
        print("Redo Called");
        NeedsToBeSaved = true;
        UndoList.Push(CurrentEnc);
        UndoButton.interactable = true;
        var newEnc = RedoList.Pop();
        int index = CurrentPack.Encounters.IndexOf(CurrentEnc);
        CurrentPack.Encounters[index] = newEnc;
        LoadEncounter(newEnc, forceRefresh: false, MoveCamera: false);
        RedoButton.interactable = RedoList.Any();
    }

    /// <summary>
    /// Rebuilds the view from the current encounter's holders, keeping the scroll position.
    /// </summary>
    public void HandleAfterCloneMath()
    {
        LoadEncounter(CurrentEnc, forceRefresh: true, MoveCamera: false);
    }

    /// <summary>
    /// Rebuilds the tree for an encounter and selects its root; a call with the already current
    /// encounter does nothing unless forced.
    /// </summary>
    void LoadEncounter(Encounter_Holder Encounter, bool forceRefresh = false, bool MoveCamera = true)
    {
        if (Encounter == CurrentEnc && !forceRefresh)
            return;

        LoadingEncounter = true;

        // Compares names, not objects, so a clone of the same encounter from undo or redo keeps
        // its history.
        if (CurrentEnc == null || CurrentEnc.EncounterName != Encounter.EncounterName)
        {
            UndoList.Clear();
            RedoList.Clear();
            UndoButton.interactable = false;
            RedoButton.interactable = false;
            // The last save's snapshot is the encounter left's. An undo or redo across a rename
            // comes here too, its change unsaved, and keeps it.
            if (!NeedsToBeSaved)
                LastSavedState = null;
        }
        else
        {
            // The same encounter again (undo, redo, a move, the file reopened): its unsaved flag
            // and snapshot stay.
            print("StoryBuilderHandle LoadEncounter: " + Encounter.EncounterName);
        }

        // Old nodes must go before the root is set up for the new encounter.
        ClearAll();
        CurrentEnc = Encounter;
        NodeStart.SetUpItem(Encounter, StoryBuilderNode.NodeType.Encounter, Encounter.EncounterName);

        // Builds the nodes first; tags are resolved only afterwards, once every target node
        // exists.
        foreach (Dialog_Holder d in Encounter.Dialogs)
        {
            ReadDialog(d, NodeStart);
        }
        foreach (StoryBuilderNode dialog in NodeStart.Children)
        {
            HandleTagsDialog(dialog);
        }
        Order();

        // Scrolls so the root sits 375 units down from the top.
        if (MoveCamera)
            NodeRoot.anchoredPosition = new Vector2(0, -NodeStart.transform.localPosition.y - 375f);
        // Selecting the root also marks the panel as changing until the next frame.
        SelectNode(NodeStart);
        LoadingEncounter = false;
    }

    /// <summary>
    /// Adds one dialog node under the parent, its choice nodes, and then recursively the dialogs of
    /// each choice, depth first.
    /// </summary>
    void ReadDialog(Dialog_Holder dia, StoryBuilderNode parent)
    {
        // A holder that already has a node is linked to it instead of getting a second one, so
        // shared or looping holders stay finite.
        StoryBuilderNode outOfOrderCheck = NodeStart.CheckIfObjectExists(dia);
        if (outOfOrderCheck != null)
        {
            parent.AddOutOfOrderPath(outOfOrderCheck, false);
            return;
        }
        StoryBuilderNode dialogNode = AddChild(parent, false);
        // Only the part before the first marker becomes the node label; an empty text gives an
        // empty label.
        string[] DialogText = dia.MainText.Split(new string[] { "{...}" }, StringSplitOptions.RemoveEmptyEntries);
        
        if (DialogText.Length <= 0)
            dialogNode.SetUpItem(dia, StoryBuilderNode.NodeType.Dialog, "");
        else
        {
            dialogNode.SetUpItem(dia, StoryBuilderNode.NodeType.Dialog, DialogText[0]);
        }
        if (dia.Choices == null)
            return;
        foreach (Choice_Holder c in dia.Choices)
        {
            outOfOrderCheck = NodeStart.CheckIfObjectExists(c);
            if (outOfOrderCheck != null)
            {
                dialogNode.AddOutOfOrderPath(outOfOrderCheck, false);
                continue;
            }
            StoryBuilderNode choiceNode = AddChild(dialogNode, false);

            choiceNode.SetUpItem(c, StoryBuilderNode.NodeType.Choice, c.ToolTip);

        }

        // All choices of this dialog exist before any of their dialogs are read.
        for (int i = 0; i < dialogNode.Children.Count(); i++)
        {
            if (dialogNode.Children[i].NodeAsChoice.Dialogs == null)
                continue;
            foreach (Dialog_Holder childDia in dialogNode.Children[i].NodeAsChoice.Dialogs)
            {
                ReadDialog(childDia, dialogNode.Children[i]);
            }
        }
    }

    /// <summary>
    /// Replaces a dialog whose text is a goto tag with a link from its parent to the tagged dialog;
    /// other dialogs pass on to their choices.
    /// </summary>
    void HandleTagsDialog(StoryBuilderNode dialog)
    {
        Dialog_Holder diaHolder = dialog.NodeAsDialog;
        if (diaHolder.MainText.StartsWith("{GotoTag_", true))
        {
            // 9 is the length of "{GotoTag_": for "{GotoTag_cave}" the brace is at 13, so
            // Substring(9, 4) gives "cave".
            string searchTag = diaHolder.MainText.Substring(9, diaHolder.MainText.IndexOf('}') - 9);
            StoryBuilderNode firstOrDefault = NodeStart.GetAllItems().FirstOrDefault(x => x.ItemInside is Dialog_Holder && x.NodeAsDialog.Tag == searchTag);
            // An unknown tag only prints and the placeholder stays a normal dialog node.
            if (firstOrDefault == null)
                print("Tag was not found "+searchTag); 
            else
            {
                dialog.Parent.AddOutOfOrderPath(firstOrDefault, false);
                // Destroy takes effect at the end of the frame, so the node and its parent can
                // still be read below.
                GameObject.Destroy(dialog.gameObject);
                // Children and Lines are parallel by index, so the same index removes the node and
                // its connecting line.
                int index = dialog.Parent.Children.IndexOf(dialog);
                dialog.Parent.Children.RemoveAt(index);
                dialog.Parent.Lines[index].Recycle();
                dialog.Parent.Lines.RemoveAt(index);    
            }
        }
        else
        {
            // Walks a copy because HandleTagsChoice may remove entries from this list.
            StoryBuilderNode[] successors = dialog.Children.ToArray();
            for (int i = 0; i < successors.Length; i++)
            {
                HandleTagsChoice(successors[i]);
            }
        }
    }
    /// <summary>
    /// Replaces a choice whose tooltip is a go tag with a link from its parent to the node of the
    /// tagged choice; children of a tag placeholder are not walked.
    /// </summary>
    void HandleTagsChoice(StoryBuilderNode choice)
    {
        Choice_Holder cho = choice.NodeAsChoice;
        if (cho.ToolTip.StartsWith("{GoTag_"))
        {
            // 7 is the length of "{GoTag_": for "{GoTag_x1}" the brace is at 9, so Substring(7, 2)
            // gives "x1".
            string searchTag = cho.ToolTip.Substring(7, cho.ToolTip.IndexOf('}') - 7);
            Choice_Holder accordingChoice = 
                CurrentEnc.GetAllSubChoices()
                .FirstOrDefault(x => x.Tag == searchTag);
            if(accordingChoice==null)
            {
                Debug.LogError("Somehow the tag of the choice was not found ??");
                return;
            }
            // If the tagged choice has no node, the placeholder stays as it is.
            StoryBuilderNode outOfOrderCheck = NodeStart.CheckIfObjectExists(accordingChoice);
            if (outOfOrderCheck != null)
            {
                choice.Parent.AddOutOfOrderPath(outOfOrderCheck, false);
                GameObject.Destroy(choice.gameObject);
                int index = choice.Parent.Children.IndexOf(choice);
                choice.Parent.Children.RemoveAt(index);
                choice.Parent.Lines[index].Recycle();
                choice.Parent.Lines.RemoveAt(index);
            }
        }
        else
        {
            // Walks a copy because HandleTagsDialog may remove entries from this list.
            StoryBuilderNode[] successors = choice.Children.ToArray();
            for (int i = 0; i < successors.Length; i++)
            {
                HandleTagsDialog(successors[i]);
            }

        }
    }

    /// <summary>
    /// Destroys every NodeRoot child except the first, recycles the root's lines and empties the
    /// root's lists.
    /// </summary>
    void ClearAll()
    {
        // Counts down to 1, so child 0 is kept.
        for (int i = NodeRoot.childCount-1; i > 0; i--)
        {
            GameObject.Destroy(NodeRoot.GetChild(i).gameObject);
        }
        foreach (UILineRenderer line in NodeStart.Lines)
        {
            if (line != null)
                line.Recycle();
        }
        NodeStart.Children.Clear();
        NodeStart.Lines.Clear();
    }


    /// <summary>
    /// Re-checks errors, marks everything saved, keeps a snapshot for RestoreToSavedState and
    /// exports the whole file.
    /// </summary>
    void SaveCurrentFile()
    {
        if (CurrentEnc == null) return;
        int error = CheckErrors();

        NeedsToBeSaved = false;
        LastSavedState = CurrentEnc.Clone();

        // The export runs even with errors; it only gets a flag saying there are some.
        EncounterDatabase.Instance.ExportToUserStories(CurrentFileName, error != 0);
        // Remembers the last edited encounter by name in player prefs.
        PlayerPrefs.SetString("LastEditEncounter", CurrentEnc.EncounterName);
        StartCoroutine(ShowSavedText());
    }

    /// <summary>
    /// Shows the label green for half a second, fades its alpha out over another half second, then
    /// hides it.
    /// </summary>
    IEnumerator ShowSavedText()
    {
        SavedText.gameObject.SetActive(true);
        // Resets the renderer colour so a repeated save starts opaque after an earlier fade.
        SavedText.GetComponent<CanvasRenderer>().SetColor(Color.green);
        yield return new WaitForSeconds(0.5f);
        float duration = 0.5f;
        SavedText.CrossFadeColor(new Color(0, 1, 0, 0), duration, false, true);
        yield return new WaitForSeconds(duration);
        SavedText.gameObject.SetActive(false);
    }

    /// <summary>
    /// Refuses to play while errors exist; after a character is picked it starts the game on this
    /// encounter.
    /// </summary>
    void PlayTheEncounter()
    {
        if (CheckErrors() != 0) return;
        PlaySelector.SelectAndContinue(() =>
        {
            // Registers the encounter under its category once, so playing it again adds no
            // duplicate.
            List<Encounter_Holder> NormalEncs = EncounterDatabase.EncounterData[CurrentEnc.Encounter_Type];
            if (!NormalEncs.Contains(CurrentEnc))
                NormalEncs.Add(CurrentEnc);
            
            GameSettings.ForceEncounterFromBuilder = true;
            GameSettings.Instance.EncounterName = CurrentEnc.EncounterName;
            Singleton<SaveGameManager>.Instance.LoadTempProfile();
            Application.LoadLevel("03LoadingScene");
        });
    }

    void ClearWarningText()
    {
        WarningText.text = string.Empty;
    }

    /// <summary>
    /// Rebuilds the error list from the database check and returns how many errors there are;
    /// saving and playing use the count.
    /// </summary>
    int CheckErrors()
    {
        for (int i = ErrorRoot.childCount - 1; i >= 0; i--)
            ErrorRoot.GetChild(i).Recycle();
        
        List<string> Errors = new List<string>();
        EncounterDatabase.Instance.CheckEncounter(CurrentEnc, ref Errors);
        for (int i = 0; i < Errors.Count; i++)
        {
            string error = Errors[i];
            Button error_Pres = ErrorPref.Spawn();
            RectTransform error_Rect = error_Pres.GetComponent<RectTransform>();
            error_Rect.SetParent(ErrorRoot, false);
            Text text = error_Rect.GetChild(0).GetComponent<Text>();
            // Labels are cut to 35 characters plus "...", and the full text goes to the tooltip.
            string errorText = error.Length > 35 ? error.Substring(0, 35) + "..." : error;
            text.text = errorText;
            // Rows are one row height apart, starting 10 units down.
            error_Rect.anchoredPosition = new Vector2(0, error_Rect.rect.height * -i - 10f);
            error_Rect.GetComponent<ShowTooltip>().Tooltip = error;
        }

        // The panel grows 30 units per error plus 10: three errors give 100.
        ErrorRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Errors.Count * 30 + 10);
        return Errors.Count;
    }
}
