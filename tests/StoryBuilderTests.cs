/*
 * Drives the Story Builder scene through typed commands and checks three things: the encounter in
 * StoryBuilderHandle.CurrentEnc, the story files under the user's Documents, and the game's
 * encounter lists. The constructor clears the builder's own statics, which SceneTest.Start leaves
 * set. A test that needs a story on disk opens the scene once so the stories folder exists, writes
 * the file, then restarts so that the builder parses it on start. Node turns a held dialog or
 * choice into its tree node's name for click commands, and InGame looks the encounter up in the
 * game's Encounter list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// The Story Builder: story files in the user's Documents, encounters and their dialog trees, a
/// dialog's scene on the hex grid, saving, story packs in and out of the game, a test play in 04Game
/// and publishing without Steam.
/// </summary>
public class StoryBuilderTests : SceneTest
{
    /// <summary>
    /// Two encounters, each with one Shore dialog and one Sail choice. StartWithOddFiles builds its
    /// files from this text by string replacement, so the names Calm Cove and Cove and the head
    /// element must stay as written.
    /// </summary>
    const string Tales = "<opml version=\"1.0\"><head><author>Ann</author></head><body>" +
        "<outline text=\"Calm Cove\" Category=\"Encounter\"><outline text=\"The cove is quiet.\" Setting=\"Shore\"><outline text=\"Set sail\" ChoiceType=\"Sail\"/></outline></outline>" +
        "<outline text=\"Stormy Cove\" Category=\"Encounter\"><outline text=\"Waves crash.\" Setting=\"Shore\"><outline text=\"Set sail\" ChoiceType=\"Sail\"/></outline></outline>" +
        "</body></opml>";

    public StoryBuilderTests()
    {
        // What a new process starts with: the builder keeps its encounter, undo steps and unsaved flag in statics.
        StoryBuilderHandle.CurrentEnc = null;
        // The undo and redo stacks, the unsaved flag and the last saved state are private statics,
        // reached by reflection. Left uncleared, an undo step or an unsaved-changes question could
        // carry over from the previous test.
        const BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Static;
        foreach (var stack in new[] { "UndoList", "RedoList" })
            ((Stack<Encounter_Holder>)typeof(StoryBuilderHandle).GetField(stack, flags).GetValue(null)).Clear();
        typeof(StoryBuilderHandle).GetField("NeedsToBeSaved", flags).SetValue(null, false);
        typeof(StoryBuilderHandle).GetField("LastSavedState", flags).SetValue(null, null);
        GameSettings.ForceEncounterFromBuilder = false;
    }

    static Encounter_Holder Encounter
    {
        get { return StoryBuilderHandle.CurrentEnc; }
    }

    /// <summary>The user stories folder the game made in the user's Documents.</summary>
    string Stories
    {
        // Single throws unless Documents holds exactly one folder. The scene must therefore have
        // run once first, and no test may make another folder there.
        get { return Directory.GetDirectories(Path.Combine(Folder, "Documents")).Single(); }
    }

    /// <summary>A story file put in the user stories folder, and the Story Builder started again to read it.</summary>
    void StartWithTales()
    {
        Run("scene Story Builder");
        // The first scene run was only needed to make the folder; the restart lets the builder
        // read the new file on its start.
        File.WriteAllText(Path.Combine(Stories, "Tales.xml"), Tales);
        Restart();
        Run("scene Story Builder");
    }

    /// <summary>The tree's node that shows this dialog or choice.</summary>
    static string Node(object holder)
    {
        // Single fails if no node holds the object or more than one does. The name it returns is
        // what click commands take, as with Node1 elsewhere.
        return Object.FindObjectsOfType<StoryBuilderNode>().Single(x => x.ItemInside == holder).name;
    }

    static bool InGame(string encounter)
    {
        // Only the Encounter category of EncounterData is searched, so an encounter listed only in
        // UnlockData counts as not in game.
        return EncounterDatabase.EncounterData[EncounterCategory.Encounter].Any(x => x.EncounterName == encounter);
    }

    [Fact]
    public void StoryFileOpensAndItsEncountersAreCreatedSwitchedAndDeleted()
    {
        StartWithTales();
        Run("click Tales", "show");
        Assert.Contains("Start: Encounter \"Calm Cove\" *", Output.ToString());

        Run("click NewEncounter");
        // New encounters are named from the player name with a count. The one made later with the
        // Notes file shows as the second.
        Assert.Equal(SteamHandle.PlayerName + "'s adventure 1", Encounter.EncounterName);
        // Index 1 of the list is still Stormy Cove, so the new encounter was not put before it.
        Run("select Encounters 1");
        Assert.Equal("Stormy Cove", Encounter.EncounterName);

        // The shown one deleted, unsaved changes and all: one question, then the first one shows.
        Run("click Start/AddChild", "click DeleteEncounter", "click Yes");
        Assert.Equal("Calm Cove", Encounter.EncounterName);
        Assert.Equal("Are you sure?", Singleton<StoryBuilderMasterHandle>.Instance.AreYouSureHandle.QuestionLabel.text);
        var saved = File.ReadAllText(Path.Combine(Stories, "Tales.xml"));
        Assert.DoesNotContain("Stormy Cove", saved);
        Assert.Contains(SteamHandle.PlayerName + "'s adventure 1", saved);

        // Another file shows its own encounters, and the list shows the one loaded.
        Run("key Escape", "type NewFile Notes");
        Assert.Contains(Encounter, EncounterDatabase.Instance.FileSystem["Notes"].Encounters);
        // Tales is left on index 1, yet opening Notes again must show the encounter Notes had
        // loaded.
        Run("key Escape", "click Tales", "select Encounters 1", "key Escape", "click Notes", "show");
        Assert.Contains("Encounters: [" + SteamHandle.PlayerName + "'s adventure 2 v]", Output.ToString());
    }

    [Fact]
    public void DialogTreeGrowsLinksMovesCopiesAndLosesNodesWithUndoAndRedo()
    {
        // Connect from the second choice to Node3 adds under that choice a dialog whose text is a
        // goto by tag, not a copy of the target.
        Run("scene Story Builder", "type NewFile Tales", "click Start/AddChild", "click Node1/AddChild", "click Node2/AddChild",
            "key LeftAlt+Return", "click Node1/AddChild", "click Node5/Connect", "click Node3");
        var dialog = Encounter.Dialogs[0];
        Choice_Holder first = dialog.Choices[0], second = dialog.Choices[1];
        Assert.Equal(2, first.Dialogs.Length);
        Assert.Equal("{GotoTag_" + first.Dialogs[0].Tag + "}", second.Dialogs[0].MainText);

        // The first choice's second dialog is moved under the second choice. It goes after the
        // link dialog, hence the Skip(1).
        var moved = first.Dialogs[1];
        Run("click " + Node(moved) + "/Reparent", "click " + Node(second));
        Assert.Equal(new[] { moved }, Encounter.Dialogs[0].Choices[1].Dialogs.Skip(1));

        // Undo goes back to before the move, the link kept; redo moves it again.
        Run("click Undo");
        Assert.Equal(2, Encounter.Dialogs[0].Choices[0].Dialogs.Length);
        Assert.Single(Encounter.Dialogs[0].Choices[1].Dialogs);
        Run("click Redo");
        Assert.Single(Encounter.Dialogs[0].Choices[0].Dialogs);

        // Duplicate adds a third choice, and deleting that copy brings the count back to two.
        Run("click " + Node(Encounter.Dialogs[0].Choices[0]) + "/Duplicate");
        Assert.Equal(3, Encounter.Dialogs[0].Choices.Length);
        Run("click " + Node(Encounter.Dialogs[0].Choices[2]) + "/Delete");
        Assert.Equal(2, Encounter.Dialogs[0].Choices.Length);
    }

    [Fact]
    public void NodeFieldsAreWrittenAndAnEncounterWithErrorsCannotBePlayed()
    {
        // Selection indexes depend on the node. On a dialog, 3 is Shore; on a choice, 2 is Fight,
        // as the asserts below show. Chance and requirements land on the second dialog added under
        // Node2, the one last made.
        Run("scene Story Builder", "type NewFile Tales", "toggle IsQuest",
            "click Start/AddChild", "type MainText The cove is quiet.", "type DialogText Who is there?", "select Selection 3",
            "click Node1/AddChild", "type MainText Wave", "select Selection 2", "click ChangeIcon", "click IconChoice(Clone)#0",
            "click EditRewards", "type Rewards/Add Food_M",
            "click Node2/AddChild", "click Node2/AddChild", "type Chance 3",
            "click EditRequirements", "type Requirements/Add c_Wizard", "type Requirements/Add m_Nowhere",
            "click PlayIt", "show");
        Assert.Equal(EncounterCategory.Quest, Encounter.Encounter_Type);
        var dialog = Encounter.Dialogs[0];
        // DialogText is joined to MainText after a newline and a {...} marker.
        Assert.Equal("The cove is quiet.\n{...}Who is there?", dialog.MainText);
        Assert.Equal(IslandSettings.Shore, dialog.Setting);
        var choice = dialog.Choices[0];
        Assert.Equal(new object[] { "Wave", ChoiceTypes.Fight, "Talk", "Food_M" }, new object[] { choice.ToolTip, choice.type, choice.IconName, choice.Rewards.Single() });
        Assert.Equal(3, choice.Dialogs[1].Chance);
        Assert.Equal(new[] { "c_Wizard", "m_Nowhere" }, choice.Dialogs[1].Requirements);

        // Both the unknown flora and the {...} with no inhabitant are listed as errors. With
        // errors present, PlayIt never opens the play selector.
        Assert.Contains("Errors/Error(Clone)/Text: \"Wrong flora type: m_Nowhere\"", Output.ToString());
        Assert.Contains("Errors/Error(Clone)/Text: \" {...} was called with no inhabitan...\"", Output.ToString());
        Assert.Null(GameObject.Find("PlaySelector"));

        // Every setting in the list is one the dialog can take.
        Run("click Node1", "select Selection 10");
        // On a dialog, index 10 of the list maps to Razed.
        Assert.Equal(IslandSettings.Razed, dialog.Setting);
    }

    [Fact]
    public void AnUndoneEditStillAsksAndADiscardBringsBackTheEncountersOwnState()
    {
        StartWithTales();
        // The first saved, the second edited and its edit discarded: each keeps its own.
        Run("click Tales", "key LeftControl+S", "select Encounters 1");
        // Yes on the switch discards the edit, so the pack still holds Stormy Cove's own text.
        Run("click " + Node(Encounter.Dialogs[0]), "type MainText Waves roar.", "select Encounters 0", "click Yes");
        var pack = EncounterDatabase.Instance.FileSystem["Tales"].Encounters;
        Assert.Equal(new[] { "Calm Cove", "Stormy Cove" }, pack.Select(x => x.EncounterName));
        Assert.Equal("Waves crash.", pack[1].Dialogs[0].MainText);

        // Of two edits one undone: the other is still unsaved.
        Run("click " + Node(Encounter.Dialogs[0]), "type MainText The cove is loud.", "click " + Node(Encounter.Dialogs[0].Choices[0]),
            "type MainText Row away", "click Undo", "key Escape");
        Assert.Equal("You have unsaved changes.\nDo you want to discard them and exit?",
            Singleton<StoryBuilderMasterHandle>.Instance.AreYouSureHandle.QuestionLabel.text);
    }

    [Fact]
    public void DialogSceneWritesItsCastSpeakerAndBackgroundBackToTheDialog()
    {
        Run("scene Story Builder", "type NewFile Tales", "click Start/AddChild", "type MainText The gate is shut.",
            "click EditDialog", "wait 2");
        // The first kind, Elf, lists the Elf class alone; Other Humans lists the Human ones.
        Assert.Equal(new[] { "Elf Archer" }, Object.FindObjectOfType<EditDialogMaster>().CharDropdown.options.Select(x => x.text));
        // Character 22 is placed on hexes 24 and 16. Hex 24 becomes the speaker with Halt!, and
        // hex 16 is flipped, which adds _r to its entry. Setting 7 becomes Cave, and the speech is
        // written into MainText after a {...}_1 line.
        Run("select Kind 12", "select Character 22", "click Hex 24", "click Hex 16",
            "toggle Speaker", "click Hex 24", "type Speech/Text Halt!", "toggle Flip", "click Hex 16",
            "select Setting 7", "wait 2", "click Done", "wait 1");
        var dialog = Encounter.Dialogs[0];
        Assert.Equal("Outlaw_p24\nOutlaw_p16_r", dialog.Inhabitant);
        Assert.Equal("The gate is shut.\n{...}_1\nHalt!", dialog.MainText);
        Assert.Equal(IslandSettings.Cave, dialog.Setting);
    }

    [Fact]
    public void DialogSceneOpenedAgainHasItsFloraFreeAndATileNamedTwiceHoldsOne()
    {
        StartWithTales();
        // A flora requirement locks the flora of the encounter's dialog scenes. Of two inhabitants
        // typed on one tile the second is left out, the party and the first placed.
        Run("click Tales", "click EditRequirements", "type Requirements/Add m_ForestIsland");
        // Both names are on hex 16. The five characters found are the party's four and the first
        // Outlaw, each standing on a hex.
        Run("click " + Node(Encounter.Dialogs[0]), "type Inhabitant Outlaw_p16\\nOutlaw_p16", "click EditDialog", "wait 2");
        var stage = Object.FindObjectOfType<EditDialogMaster>();
        Assert.False(stage.FloraDropDown.enabled);
        var cast = Object.FindObjectsOfType<CharMainHandle>();
        Assert.Equal(5, cast.Length);
        Assert.All(cast, x => Assert.NotNull(x.CurrentHex));

        // Stormy Cove has no flora requirement, so its dialog scene must open with the flora list
        // free again. The check reads the EditDialogMaster found before.
        Run("click Done", "wait 1", "select Encounters 1", "click Yes");
        Run("click " + Node(Encounter.Dialogs[0]), "click EditDialog", "wait 2");
        Assert.True(stage.FloraDropDown.enabled);
    }

    [Fact]
    public void SavedStoryLoadsAgainTheSameAndADeletedOneGoesToTheTrash()
    {
        Run("scene Story Builder", "type NewFile Tales", "click Start/AddChild", "type MainText The cove is quiet.", "select Selection 3",
            "click Node1/AddChild", "type MainText Set sail", "select Selection 0", "key LeftControl+S");
        var file = Path.Combine(Stories, "Tales.xml");
        var saved = File.ReadAllText(file);
        // A saved dialog is written with its setting and a column attribute.
        Assert.Contains("<outline text=\"The cove is quiet.\" Setting=\"Shore\" column=\"1\">", saved);

        Restart();
        // After the restart, Export writes the file again. The only expected change is
        // Requirement="OnlyOnce" added to the outline with column 100.
        Run("scene Story Builder", "click Tales", "click Export");
        // A user story is read as a filler: it is played once.
        Assert.Equal(saved.Replace("column=\"100\">", "column=\"100\" Requirement=\"OnlyOnce\">"), File.ReadAllText(file));

        Run("key Escape", "click Tales/Delete", "click Yes");
        Assert.False(File.Exists(file));
        // The deleted file is kept under Temp, holding the exported text.
        Assert.Equal(File.ReadAllText(Directory.GetFiles(Path.Combine(Folder, "Temp"), "Tales.xml", SearchOption.AllDirectories).Single()),
            saved.Replace("column=\"100\">", "column=\"100\" Requirement=\"OnlyOnce\">"));
    }

    [Fact]
    public void TheIconPickedLastComesFirstAfterAQuit()
    {
        // The fifth icon is picked, which must differ from Talk, the default first one.
        Run("scene Story Builder", "type NewFile Tales", "click Start/AddChild", "click Node1/AddChild", "click ChangeIcon", "click IconChoice(Clone)#4");
        var picked = Encounter.Dialogs[0].Choices[0].IconName;
        Assert.NotEqual("Talk", picked);
        Restart();
        Run("scene Story Builder", "type NewFile Tides", "click Start/AddChild", "click Node1/AddChild", "click ChangeIcon", "show");
        // Unpicked, Talk comes first; the icons the builder counted before the quit (the new choice's own and the pick) come before it.
        var shown = Output.ToString().Split('\n').Where(x => x.Contains("IconChoice(Clone)/Name: ")).Select(x => x.Trim().Split(": ")[1]).ToList();
        Assert.Equal(new[] { "\"Accept\"", "\"" + picked + "\"", "\"Talk\"" }, shown.Take(3));
    }

    [Fact]
    public void StoryPackLeavesAndJoinsTheGame()
    {
        StartWithTales();
        // A parsed story pack is in game from the start; the toggle takes it out at once.
        Assert.True(InGame("Calm Cove"));
        Run("toggle Tales/InGame");
        Assert.False(InGame("Calm Cove"));

        Restart();
        Run("scene Story Builder", "show");
        // The off state outlives the restart, and it covers the file's other encounter as well.
        Assert.False(InGame("Stormy Cove"));
        // In show output, [ ] is an unchecked toggle.
        Assert.Contains("Files/Tales/InGame: \"In game\" [ ]", Output.ToString());
        Run("toggle Tales/InGame");
        Assert.True(InGame("Stormy Cove"));
    }

    /// <summary>Files whose encounters ParseOmpl keeps out of the game lists, or puts in UnlockData.</summary>
    void StartWithOddFiles()
    {
        Run("scene Story Builder");
        File.WriteAllText(Path.Combine(Stories, "UnlockTales.xml"), Tales);
        // Drafts has DontAddToGame in its head and its names turned into Calm Draft and Stormy
        // Draft.
        File.WriteAllText(Path.Combine(Stories, "Drafts.xml"), Tales.Replace("</head>", "<DontAddToGame/></head>").Replace("Cove", "Draft"));
        // An encounter with no category, one with no dialog, then a sound one.
        File.WriteAllText(Path.Combine(Stories, "Odd.opml"), Tales.Replace("Calm Cove\" Category=\"Encounter\"", "Lost Cove\"")
            .Replace("<body>", "<body><outline text=\"Empty Cove\" Category=\"Boat\"/>"));
        // Odd.opml holds Lost Cove, which has no category, and Empty Cove, a Boat with no dialog,
        // in front of Stormy Cove.
        Restart();
        Run("scene Story Builder");
    }

    [Fact]
    public void PacksLeaveAndJoinTheGameOnlyWhereTheirFilesPutThem()
    {
        StartWithOddFiles();
        var unlocks = EncounterDatabase.UnlockData[EncounterCategory.Encounter];
        Assert.Contains(unlocks, x => x.EncounterName == "Calm Cove");
        // Toggling the three files off takes Calm Cove out of UnlockData; toggling them back puts
        // it in again.
        Run("toggle UnlockTales/InGame", "toggle Drafts/InGame", "toggle Odd/InGame");
        Assert.DoesNotContain(unlocks, x => x.EncounterName == "Calm Cove");

        Run("toggle UnlockTales/InGame", "toggle Drafts/InGame", "toggle Odd/InGame");
        Assert.Contains(unlocks, x => x.EncounterName == "Calm Cove");
        // Even when on, none of these enter the Encounter list, Empty Cove is in no list, and no
        // error is printed.
        Assert.False(InGame("Calm Cove") || InGame("Calm Draft") || InGame("Lost Cove"));
        Assert.DoesNotContain(EncounterDatabase.AllEncounters, x => x.EncounterName == "Empty Cove");
        Assert.DoesNotContain("error:", Output.ToString());
    }

    [Fact]
    public void ADeletedOpmlStoryWithAnEncounterWithoutCategoryLeavesTheFolder()
    {
        StartWithOddFiles();
        Run("click Odd/Delete", "click Yes");
        Assert.Empty(Directory.GetFiles(Stories, "Odd.*"));
        // The Temp copy is named Odd.xml though the story was an .opml file.
        Assert.Single(Directory.GetFiles(Path.Combine(Folder, "Temp"), "Odd.xml", SearchOption.AllDirectories));
    }

    [Fact]
    public void TestPlayRunsTheEncounterInTheGameWithoutSavesAndComesBack()
    {
        StartWithTales();
        // Every save file's text is kept, to compare once the test plays are over.
        var saves = Directory.GetFiles(Path.Combine(Folder, "Saves")).ToDictionary(x => x, File.ReadAllText);
        // Index 5 for Hero1 makes the first player a Wizard, and the story's dialog is shown in
        // 04Game.
        Run("click Tales", "click PlayIt", "select Hero1 5", "click Play", "wait 3", "show");
        Assert.Equal("04Game", Application.loadedLevelName);
        Assert.Contains("Story: \"The cove is quiet.\"", Output.ToString());
        Assert.Equal(AnimatedClassType.Wizard, PartyManager.Instance.Player1.Stats.charClassNew);

        // The Sail choice ends the encounter and goes back to the builder; a second play leaves
        // through BackToStoryMaker.
        Run("click Choice1/Frame/Icon", "wait 1");
        Assert.Equal("Story Builder", Application.loadedLevelName);
        Run("click Tales", "click PlayIt", "click Play", "wait 3", "click BackToStoryMaker", "wait 1");
        Assert.Equal("Story Builder", Application.loadedLevelName);
        // Neither test play wrote or changed any save file.
        Assert.Equal(saves, Directory.GetFiles(Path.Combine(Folder, "Saves")).ToDictionary(x => x, File.ReadAllText));
    }

    [Fact]
    public void PublishingWithSteamOfflineSaysSoAndSendsNothing()
    {
        // With Steam offline, Publish only sets this status line.
        Run("scene Story Builder", "type NewFile Tales", "key Escape", "click Tales/Publish", "show");
        Assert.Contains("Status: \"Steam is offline: Tales cannot be published to the Workshop.\"", Output.ToString());
    }
}
