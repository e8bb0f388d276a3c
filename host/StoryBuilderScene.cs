/*
 * Builds the Story Builder scene's GameObject hierarchy in code and wires each new component into
 * the fields of the handles that drive it. StoryBuilder creates the managers, cameras, tooltip,
 * loading clouds and a hidden Templates object. It then makes the master handle and hangs the node
 * builder, map edit, confirm dialog and file selector under it, and fills the node builder's top
 * bar, tree, field panel, error list and play selector. Ui, UButton and Labelled each make one
 * named child with a component and an optional caption; StoryNode, ListEditor, FileSelector and
 * MapEdit build larger pieces and return them for assignment. Apart from the help button and the
 * map edit's mode toggles, no listeners are attached here.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;

/// <summary>
/// The Story Builder scene. Its first screen lists the story files; a file opens in the node builder
/// (the encounter's dialog tree and the selected node's fields); a dialog's scene opens in the map edit
/// on the hex grid. The pooled pieces (a node, a list row, an error, an icon, a file row, an alignment
/// mark, a line) are inactive templates under Templates.
/// </summary>
public static partial class Scenes
{
    static void StoryBuilder()
    {
        HexManagers("StoryManagers", typeof(PartyManager), typeof(IconListHolder), typeof(EnemyClassHolder), typeof(NpcClassHolder), typeof(BackgroundManager));
        Make("Hexes").AddComponent<HexManager>();
        Make("Cameras").AddComponent<CameraHandles>();
        Tooltip();
        var clouds = LoadingClouds();
        var templates = Make("Templates");
        // Templates is deactivated before anything is parented to it, so every template built
        // below, including the shared line, stays hidden from the first frame.
        templates.SetActive(false);
        var line = Ui<UILineRenderer>("Line", templates);

        // Order matters only in that builder must exist before FileSelector's result can be stored
        // on it; the map edit, the confirm dialog and the file selector are siblings of the node
        // builder under the master, not children of it.
        var master = Make("StoryBuilder").AddComponent<StoryBuilderMasterHandle>();
        var builder = Ui<StoryBuilderHandle>("NodeBuilder", master.gameObject);
        master.NodeBuilderScene = builder;
        master.MapEditScene = MapEdit(master.gameObject, templates, clouds);
        master.AreYouSureHandle = AreYouSure(master.gameObject);
        builder.FileSelector = FileSelector(master.gameObject, templates);

        var top = Make("Top", builder.gameObject);
        builder.EncounterDropdown = Ui<Dropdown>("Encounters", top);
        builder.NewEncounter = UButton("NewEncounter", top, "New encounter");
        builder.DeleteEncounter = UButton("DeleteEncounter", top, "Delete encounter");
        builder.ExportButton = UButton("Export", top, "Export");
        builder.PlayItButton = UButton("PlayIt", top, "Play it");
        builder.UndoButton = UButton("Undo", top, "Undo");
        builder.RedoButton = UButton("Redo", top, "Redo");
        builder.BackToFileSelect = UButton("Files", top, "Story files");
        builder.SavedText = Ui<Text>("Saved", top);
        builder.SavedText.text = "Saved";
        builder.SavedText.gameObject.AddComponent<CanvasRenderer>();
        // The Saved label is built but hidden, so it shows only when something else activates it.
        builder.SavedText.gameObject.SetActive(false);
        var help = Ui<NodeHelpScreenHandle>("HelpScreen", builder.gameObject);
        Ui<Text>("Text", help.gameObject).text = "Click a node to select it. A node's buttons: AddChild, Connect (then click the node to link to), " +
            "Reparent (then click the new parent), Duplicate, Delete, RemoveLinks. Ctrl+Enter adds a child, Alt+Enter a sibling, Ctrl+S saves, Esc goes back to the files.";
        help.gameObject.SetActive(false);
        builder.HelpScreen = help;
        var helpButton = UButton("Help", top, "Help");
        // The Help button flips the help screen's active state, so one click shows it and the next
        // hides it.
        helpButton.onClick.AddListener(() => help.gameObject.SetActive(!help.gameObject.activeSelf));

        builder.NodeRoot = Ui<RectTransform>("Tree", builder.gameObject);
        // The start node lives in the active tree and is visible, while NodePref is the same
        // structure under the hidden Templates; both get the same line template and builder
        // reference.
        builder.NodeStart = StoryNode("Start", builder.NodeRoot.gameObject, builder, line);
        builder.NodePref = StoryNode("Node", templates, builder, line);

        var fields = Make("Fields", builder.gameObject);
        builder.MainTextDesciption = Ui<Text>("Description", fields);
        builder.MainText = Ui<InputField>("MainText", fields);
        builder.DialogText = Ui<InputField>("DialogText", fields);
        builder.InhabitantText = Ui<InputField>("Inhabitant", fields);
        builder.ChanceText = Ui<InputField>("Chance", fields);
        builder.SelectionDropdown = Ui<Dropdown>("Selection", fields);
        builder.IsQuestToggle = Labelled(Ui<Toggle>("IsQuest", fields), "Quest");
        builder.EditDialog = UButton("EditDialog", fields, "Edit scene");
        builder.ChangeChoiceIconButton = UButton("ChangeIcon", fields, "Change icon");
        // The icon and its name are children of the Change icon button, so they are drawn on the
        // button itself.
        builder.SelectedChoiceIcon = Ui<Image>("Icon", builder.ChangeChoiceIconButton.gameObject);
        builder.SelectedChoiceIconName = Ui<Text>("IconName", builder.ChangeChoiceIconButton.gameObject);
        // The icon picker starts hidden; ChoiceSelectRoot is that object's transform, and
        // ChoiceSelectPref is the hidden row template with a frame, an icon and a name.
        builder.ChoiceSelectObject = Make("Icons", fields);
        builder.ChoiceSelectRoot = builder.ChoiceSelectObject.transform;
        builder.ChoiceSelectObject.SetActive(false);
        builder.ChoiceSelectPref = Ui<Button>("IconChoice", templates);
        Ui<Image>("Frame", builder.ChoiceSelectPref.gameObject);
        Ui<Image>("Icon", builder.ChoiceSelectPref.gameObject);
        Ui<Text>("Name", builder.ChoiceSelectPref.gameObject);
        // Resources.Load returns null if no sprite exists at Icons/Set Sail, and SetSailIcon is
        // then null.
        builder.SetSailIcon = Resources.Load<Sprite>("Icons/Set Sail");
        builder.RequirementEdit = UButton("EditRequirements", fields, "Requirements");
        builder.RequirementsListRoot = Ui<RectTransform>("RequirementList", fields);
        builder.RewardGroupRoot = Make("RewardGroup", fields);
        builder.RewardEdit = UButton("EditRewards", builder.RewardGroupRoot, "Rewards");
        builder.RewardsListRoot = Ui<RectTransform>("RewardList", builder.RewardGroupRoot);
        builder.ListObjectPref = Ui<RectTransform>("ListItem", templates);
        Ui<Text>("Text", builder.ListObjectPref.gameObject);
        // One helper builds both editors, because RewardSelectionHandle must derive from
        // RequirementSelectorHandle to meet ListEditor's constraint; both start hidden.
        builder.RequirmentSelector = ListEditor<RequirementSelectorHandle>("Requirements", builder.gameObject);
        builder.RewardSelector = ListEditor<RewardSelectionHandle>("Rewards", builder.gameObject);
        builder.WarningText = Ui<Text>("Warning", fields);

        builder.ErrorRoot = Ui<RectTransform>("Errors", builder.gameObject);
        builder.ErrorPref = Ui<Button>("Error", templates);
        builder.ErrorPref.gameObject.AddComponent<RectTransform>();
        builder.ErrorPref.gameObject.AddComponent<ShowTooltip>();
        Ui<Text>("Text", builder.ErrorPref.gameObject);

        var play = Ui<PlayCharSelector>("PlaySelector", builder.gameObject);
        play.Hero1 = Ui<Dropdown>("Hero1", play.gameObject);
        play.Hero2 = Ui<Dropdown>("Hero2", play.gameObject);
        play.PlayButton = UButton("Play", play.gameObject, "Play");
        play.gameObject.SetActive(false);
        builder.PlaySelector = play;
        // The node builder is hidden last, after all its parts exist. Of the screens built in this
        // file, only the file selector is left active.
        builder.gameObject.SetActive(false);
    }

    /// <summary>
    /// Every UI piece is its own GameObject, named name under parent, carrying the one component T,
    /// which is returned.
    /// </summary>
    static T Ui<T>(string name, GameObject parent) where T : Component
    {
        return Make(name, parent).AddComponent<T>();
    }

    /// <summary>A uGUI button; its caption is its own Text.</summary>
    static Button UButton(string name, GameObject parent, string caption)
    {
        // The caption Text goes on the button's own GameObject, not a child, so GetComponent<Text>
        // on the button finds it. MapEdit relies on this for SideLabel.
        var button = Ui<Button>(name, parent);
        button.gameObject.AddComponent<Text>().text = caption;
        return button;
    }

    /// <summary>
    /// The caption Text goes on the toggle's own GameObject. The toggle is returned so a creation
    /// call can be wrapped inline, as at the Quest, In game and mode toggles.
    /// </summary>
    static Toggle Labelled(Toggle toggle, string caption)
    {
        toggle.gameObject.AddComponent<Text>().text = caption;
        return toggle;
    }

    /// <summary>A node of the tree: the node itself is the button that selects it; the first child is
    /// its background picture.</summary>
    static StoryBuilderNode StoryNode(string name, GameObject parent, StoryBuilderHandle builder, UILineRenderer line)
    {
        var node = Ui<StoryBuilderNode>(name, parent);
        // The node gets a RectTransform, and the node object itself carries the Button stored in
        // ButtonHandle. The Title text sits under the title bar image, while the main text and the
        // six action buttons are direct children of the node.
        node.gameObject.AddComponent<RectTransform>();
        node.ButtonHandle = node.gameObject.AddComponent<Button>();
        node.BackgroundImage = Ui<Image>("Background", node.gameObject);
        node.TitleImage = Ui<Image>("TitleBar", node.gameObject);
        node.Title = Ui<Text>("Title", node.TitleImage.gameObject);
        node.MainText = Ui<Text>("Text", node.gameObject);
        node.AddChild = UButton("AddChild", node.gameObject, "+");
        node.ConnectChild = UButton("Connect", node.gameObject, "Connect");
        node.ReconnectParent = UButton("Reparent", node.gameObject, "Reparent");
        node.Dublicate = UButton("Duplicate", node.gameObject, "Duplicate");
        node.DeleteThisButton = UButton("Delete", node.gameObject, "Delete");
        node.RemoveSubConnections = UButton("RemoveLinks", node.gameObject, "Remove links");
        node.LinePref = line;
        node.MainHandle = builder;
        return node;
    }

    /// <summary>The requirement or reward editor of the selected node: one to add, or the whole list,
    /// one a line.</summary>
    static T ListEditor<T>(string name, GameObject parent) where T : RequirementSelectorHandle
    {
        // The constraint lets both editor types receive AddField and ListField, and the editor is
        // returned inactive.
        var editor = Ui<T>(name, parent);
        editor.AddField = Ui<InputField>("Add", editor.gameObject);
        editor.ListField = Ui<InputField>("List", editor.gameObject);
        editor.gameObject.SetActive(false);
        return editor;
    }

    /// <summary>The story files: a row a file (its name opens it; in game, delete, publish), a new
    /// file and a status line.</summary>
    static StoryFileSelector FileSelector(GameObject parent, GameObject templates)
    {
        var selector = Ui<StoryFileSelector>("FileSelector", parent);
        Ui<Text>("Title", selector.gameObject).text = "Story files";
        selector.FileRoot = Ui<RectTransform>("Files", selector.gameObject);
        // The file row template is a button with an empty caption. Its In game toggle and its
        // Delete and Publish buttons are stored in no field and exist only as children of the row,
        // named InGame, Delete and Publish.
        selector.FilePref = UButton("File", templates, "");
        Labelled(Ui<Toggle>("InGame", selector.FilePref.gameObject), "In game");
        UButton("Delete", selector.FilePref.gameObject, "Delete");
        UButton("Publish", selector.FilePref.gameObject, "Publish");
        selector.NewFileName = Ui<InputField>("NewFile", selector.gameObject);
        selector.StatusText = Ui<Text>("Status", selector.gameObject);
        return selector;
    }

    /// <summary>The map edit of a dialog: the characters on the hex grid (add or remove, speaker, flip,
    /// side), the background, the narration and the speech bubbles, Done and Discard.</summary>
    static EditDialogMaster MapEdit(GameObject parent, GameObject templates, LoadingCloudHandle clouds)
    {
        var edit = Ui<EditDialogMaster>("MapEdit", parent);
        // The map edit shares the one loading clouds instance created in StoryBuilder.
        edit.cloudHandle = clouds;
        edit.StoryUIRoot = Make("Stage", edit.gameObject);
        var stage = edit.StoryUIRoot;
        edit.NarativeText = Ui<UIInput>("Narrative", stage);
        edit.FloraDropDown = Ui<Dropdown>("Flora", stage);
        edit.SettingDropdown = Ui<Dropdown>("Setting", stage);
        var modes = new[] { "AddRemove", "Speaker", "Flip", "Side" };
        var toggles = new Toggle[modes.Length];
        for (int i = 0; i < modes.Length; i++)
            toggles[i] = Labelled(Ui<Toggle>(modes[i], stage), modes[i]);
        // AddRemove is switched on before any listener is attached, so this first setting does not
        // run the exclusivity handler below.
        toggles[0].isOn = true;
        // One mode at a time, as a toggle group holds them.
        foreach (var toggle in toggles)
        {
            // When a toggle turns on, each toggle's isOn is set to whether it is that toggle.
            // Example: with AddRemove on, clicking Flip sets AddRemove off, which fires its
            // listener with false, and that listener does nothing; Speaker and Side are already
            // off and Flip already on. A uGUI Toggle fires no event when isOn is set to its
            // current value, so the handler does not recurse.
            toggle.onValueChanged.AddListener(isOn =>
            {
                if (isOn)
                    foreach (var other in toggles)
                        other.isOn = other == toggle;
            });
        }
        // Toogle1 to Toogle4 map, in order, to AddRemove, Speaker, Flip and Side.
        edit.Toogle1 = toggles[0];
        edit.Toogle2 = toggles[1];
        edit.Toogle3 = toggles[2];
        edit.Toogle4 = toggles[3];
        edit.CharacterSelectorRoot = Make("Characters", stage);
        edit.CharTypeDropdown = Ui<Dropdown>("Kind", edit.CharacterSelectorRoot);
        edit.CharDropdown = Ui<Dropdown>("Character", edit.CharacterSelectorRoot);
        edit.BackToNodeButton = UButton("Done", stage, "Done");
        edit.BackToNodeAndDiscardButton = UButton("Discard", stage, "Discard");
        // The two speech bubbles, Speech and SpeechLeft, each hold their own input named Text,
        // stored as Dialog1 and Dialog2, and both start hidden.
        edit.EnemyDialogRoot = Make("Speech", stage);
        edit.Dialog1 = Ui<UIInput>("Text", edit.EnemyDialogRoot);
        edit.EnemyDialogRootREV = Make("SpeechLeft", stage);
        edit.Dialog2 = Ui<UIInput>("Text", edit.EnemyDialogRootREV);
        edit.EnemyDialogRoot.SetActive(false);
        edit.EnemyDialogRootREV.SetActive(false);
        edit.AlignmentRoot = Make("Alignments", stage).transform;
        // The alignment template lives under the hidden Templates. Its Side button has an empty
        // caption, and SideLabel is that caption's Text, found on the button's own GameObject.
        edit.AlignmentPref = Ui<AlignmentHandler>("Alignment", templates);
        edit.AlignmentPref.SideButton = UButton("Side", edit.AlignmentPref.gameObject, "");
        edit.AlignmentPref.SideLabel = edit.AlignmentPref.SideButton.GetComponent<Text>();
        edit.gameObject.SetActive(false);
        return edit;
    }
}
