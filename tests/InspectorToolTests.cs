/*
 * Runs the inspector's set and button commands in the 04Game scene and checks the holders in
 * memory, the JSON under Resources/Data, the save files and the captured log. The two tests that
 * write class data call CopyResources first, which points EngineHost.ResourcesFolder at a copy
 * inside the test folder. Saved then reads from that copy. Dispose unhooks the log handler and
 * puts the original path back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The editor's tools in the game scene, run as the inspector runs them: `set` a field, press a
/// `button`. SaveState writes Resources/Data, so the tests that save work on a copy of Resources in
/// the test's folder (it goes with the folder).
/// </summary>
public class InspectorToolTests : SceneTest, IDisposable
{
    /// <summary>
    /// Captured at construction, before any CopyResources call, so Dispose can restore the real
    /// folder after a test redirected it.
    /// </summary>
    readonly string resources = EngineHost.ResourcesFolder;
    /// <summary>
    /// Filled by Logged; tests clear it after their setup so only the messages of the buttons under
    /// test are compared.
    /// </summary>
    readonly List<string> log = new List<string>();

    public InspectorToolTests()
    {
        // The event is static, so the handler must be removed in Dispose or it would keep feeding
        // an old test's list.
        Application.logMessageReceived += Logged;
    }

    /// <summary>
    /// The stack and the log type are dropped, so errors, warnings and plain logs all land in log
    /// as text alike.
    /// </summary>
    void Logged(string text, string stack, LogType type)
    {
        // The error label's own notes on each error (the time, the turn) are left out.
        if (!text.StartsWith("Time ") && !text.StartsWith("CurrenPhase"))
            log.Add(text);
    }

    /// <summary>
    /// Call before the first Run, so the scene loads and saves from the copy. File.Copy throws when
    /// the target exists, so a second call in one test fails.
    /// </summary>
    void CopyResources()
    {
        foreach (var file in Directory.GetFiles(resources, "*", SearchOption.AllDirectories))
        {
            // Keeps each file's path relative to Resources, e.g.
            // Resources/Data/MainClassHolder.json becomes
            // Folder/Resources/Data/MainClassHolder.json.
            var copy = Path.Combine(Folder, "Resources", Path.GetRelativePath(resources, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        EngineHost.ResourcesFolder = Path.Combine(Folder, "Resources");
    }

    /// <summary>
    /// Reads Data/&lt;component&gt;.json from whichever folder is current, which is the copy after
    /// CopyResources; a missing file throws.
    /// </summary>
    JObject Saved(string component)
    {
        return JObject.Parse(File.ReadAllText(Path.Combine(EngineHost.ResourcesFolder, "Data", component + ".json")));
    }

    void IDisposable.Dispose()
    {
        Application.logMessageReceived -= Logged;
        EngineHost.ResourcesFolder = resources;
        // The explicit interface method can't be reached by a plain Dispose() call, so this runs
        // the class's other Dispose, not itself.
        Dispose();
    }

    [Fact]
    public void AClassAndAPowerEditedAndSavedAreThereOnTheNextStart()
    {
        // SaveEdit and SavePowerEdit write Resources/Data, so the copy must exist before the scene
        // starts.
        CopyResources();
        // A search that finds nothing leaves nothing for a save to write.
        Run("scene 04Game", "set CharacterModifier ClassToSearch zzq", "button CharacterModifier GetClassByName", "button CharacterModifier SaveEdit",
            "set CharacterModifier PowerNameToSearch zzq", "button CharacterModifier PowerSearch", "button CharacterModifier SavePowerEdit",
            "set CharacterModifier ClassToSearch wiz", "button CharacterModifier GetClassByName", "set CharacterModifier ClassToEdit \"Fighter\"",
            "set CharacterModifier Result {\"Health\": 40}", "button CharacterModifier SaveEdit",
            "set CharacterModifier PowerNameToSearch leap", "button CharacterModifier PowerSearch",
            "set CharacterModifier PowerResults {\"Range\": 5, \"Name\": \"Bound\"}", "button CharacterModifier SavePowerEdit");

        // The search "wiz" loaded the Wizard, so the Health of 40 is saved on the Wizard even
        // though ClassToEdit was set to Fighter afterwards.
        var saved = Saved("MainClassHolder")["MainClassList"];
        Assert.Equal(40, (int)saved.Single(c => (string)c["charClassNew"] == "Wizard")["Health"]);
        Assert.Equal(5, (int)saved[0]["MovePowers"][0]["Range"]);
        // The heroes' weapons give the heroes their attack powers, not the classes saved with them.
        Assert.Empty(saved.Single(c => (string)c["charClassNew"] == "Fighter")["AttackPowers"]);
        // EngineHost.ResourcesFolder still points at the copy here, so the restarted scene loads
        // the edited data.
        Restart();
        Run("scene 04Game");
        var classes = MainClassHolder.Instance.MainClassList;
        // The class loaded is saved, though the class picked changed after.
        Assert.Equal(40, classes.Single(c => c.charClassNew == AnimatedClassType.Wizard).Health);
        // The Fighter keeps its health of 30, because the Result edit went to the Wizard.
        Assert.Equal(30, classes.Single(c => c.charClassNew == AnimatedClassType.Fighter).Health);
        // The first power whose name holds the text (the first class's), renamed, stays in its slot.
        Assert.Equal(new[] { "Bound 5", "Leap 3" }, classes.Take(2).Select(c => c.MovePowers[0].Name + " " + c.MovePowers[0].Range));
    }

    [Fact]
    public void AClassInNeitherListIsAddedToTheEnemies()
    {
        CopyResources();
        // GetClassToEdit picks the class by ClassToEdit directly, with no name search.
        Run("scene 04Game", "set CharacterModifier ClassToEdit \"Caveman\"", "button CharacterModifier GetClassToEdit",
            "set CharacterModifier Result {\"Health\": 12}", "button CharacterModifier SaveEdit");

        // Checked both in memory and in the saved EnemyClassHolder file.
        Assert.Equal(12, EnemyClassHolder.Instance.EnemyClassList.Single(c => c.charClassNew == AnimatedClassType.Caveman).Health);
        Assert.Equal(12, (int)Saved("EnemyClassHolder")["EnemyClassList"].Single(c => (string)c["charClassNew"] == "Caveman")["Health"]);
        Assert.DoesNotContain(MainClassHolder.Instance.MainClassList, c => c.charClassNew == AnimatedClassType.Caveman);
    }

    [Fact]
    public void ThePrefabAndEffectChecksReportWhatIsMissing()
    {
        // Caveman has no PrefabList. Smash has an empty FX entry, and Roar and Stomp have only a
        // sound each.
        Run("scene 04Game", "set GameManagers EnemyClassList [" +
            "{\"charClassNew\":\"Caveman\",\"AttackPowers\":[{\"Name\":\"Club\",\"FxList\":[{\"FXPref\":\"FX/Effect\"}]}]}," +
            "{\"charClassNew\":\"CaveTroll\",\"PrefabList\":[\"Characters/Hero\"],\"AttackPowers\":[{\"Name\":\"Smash\",\"FxList\":[{}]}]," +
            "\"MiscPowers\":[{\"Name\":\"Roar\",\"FxList\":[{\"SoundFX\":\"Sounds/fx_roar\"}]},{\"Name\":\"Stomp\",\"FxList\":[{\"SoundFX\":\"Sounds/stomp\"}]}]}]");
        // Drops the messages from loading the scene and from the set, so only the two checks'
        // output is left.
        log.Clear();
        Run("button CharacterModifier CheckPrefabAssignments", "button CharacterModifier CheckEmptyFX");

        // Assert.Equal on the whole list also fixes the order: Roar is expected before Smash,
        // though Smash is listed first.
        Assert.Equal(new[] { "Caveman has empty prefab place", "FX Empty: CaveTroll - Roar", "FX Empty: CaveTroll - Smash" }, log);
    }

    [Fact]
    public void NewGameResetsTheRunAndClearEverythingTheProfile()
    {
        Run("scene 04Game", "click Choice1/Frame/Icon", "wait 5");
        WaitForSave();
        // Kept so the test can show that NewGame gives the run a different pair code.
        var pairCode = (int)Read("Save1.savj")["_PairCode"];
        Assert.NotNull(Read("Save1.savj")["MapSeed"]);

        Run("button GameSettings NewGame");
        WaitForSave();
        var run = Read("Save1.savj");
        Assert.Null(run["MapSeed"]);
        Assert.Null(run["TeamList"]);
        Assert.NotEqual(pairCode, (int)run["_PairCode"]);
        // The new pair code is written to both the run save and the player save.
        Assert.Equal(run["_PairCode"], Read("Player1.savj")["_PairCode"]);
        Assert.Equal("", SaveGameManager.GetHistory());

        Run("button GameSettings ClearEverything");
        // Read right after the button and before WaitForSave, so the empty file is already written
        // at this point.
        Assert.Empty(Read("Save1.savj").Properties());
        WaitForSave();
    }

    [Fact]
    public void TheHoldersFindDuplicatesListAndSaveUnassignedNpcsAndClonePersonas()
    {
        // Caveman appears twice.
        Run("scene 04Game", "set GameManagers EnemyClassList [{\"charClassNew\":\"Caveman\"},{\"charClassNew\":\"CaveTroll\"},{\"charClassNew\":\"Caveman\"}]");
        log.Clear();
        // Only the Villager has a null Prefab, so GetUnssigned collects it alone.
        Run("button GameManagers CheckDublicate",
            "set GameManagers NPCDict {\"NPCMerchant\":{\"Prefab\":\"Characters/Hero\"},\"NPCVillager\":{\"Prefab\":null}}",
            "button GameManagers GetUnssigned");
        // One message is logged for each of Caveman's two entries.
        Assert.Equal(new[] { "Too much Caveman", "Too much Caveman" }, log);
        var npcs = NpcClassHolder.Instance;
        Assert.Contains(NPCClassType.NPCVillager, npcs.Unssigned.Keys);
        Assert.DoesNotContain(NPCClassType.NPCMerchant, npcs.Unssigned.Keys);

        // Unssigned is replaced by one filled entry. SaveUnassigned moves it into NPCDict and
        // empties Unssigned, while the Villager's null prefab stays.
        Run("set GameManagers Unssigned {\"OBJTotem\":{\"Prefab\":\"Characters/Hero\"}}", "button GameManagers SaveUnassigned");
        Assert.Equal("Hero", npcs.NPCDict[NPCClassType.OBJTotem].Prefab.name);
        Assert.Null(npcs.NPCDict[NPCClassType.NPCVillager].Prefab);
        Assert.Empty(npcs.Unssigned);

        Run("set TraitManager Personas [{\"ID\":\"Brave\"},{\"ID\":\"Greedy\"}]", "button TraitManager CloneLastPersona",
            "button TraitManager ClonePersonaToMonster");
        var traits = TraitManager.Instance;
        Assert.Equal(new[] { "Brave", "Greedy", "Greedy" }, traits.Personas.Select(p => p.ID));
        // CloneLastPersona appends a new object equal to Greedy, not the same reference.
        Assert.NotSame(traits.Personas[1], traits.Personas[2]);
        // Compared element by element, so MonsterTraits holds the same personas in the same order.
        Assert.Equal(traits.Personas, traits.MonsterTraits);
    }

    [Fact]
    public void TheSortsOrderByNameAndTheMapIsMadeAgain()
    {
        Run("scene 04Game",
            "set GameManagers Buffs [{\"Type\":\"Vigor\"},{\"Type\":\"Might\"},{\"Type\":\"Aegis\"}]", "button GameManagers SortBuffs",
            "set GameManagers Debuffs [{\"Type\":\"Vulnerable\"},{\"Type\":\"Bleeding\"}]", "button GameManagers SortDebuffs",
            "set GameManagers BackgroundList [{\"Name\":\"Shore\"},{\"Name\":\"Deck\"},{\"Name\":\"Cave\"}]", "button GameManagers SortBackgrounds");
        // By the names, not by the values (Vigor comes before Might).
        Assert.Equal(new[] { ConditionType.Aegis, ConditionType.Might, ConditionType.Vigor }, ConditionManager.Instance.Buffs.Select(b => b.Type));
        Assert.Equal(new[] { ConditionType.Bleeding, ConditionType.Vulnerable }, ConditionManager.Instance.Debuffs.Select(b => b.Type));
        Assert.Equal(new[] { "Cave", "Deck", "Shore" }, BackgroundManager.Instance.BackgroundList.Select(b => b.Name));

        var map = SingletonWithFullInspector<MapGenerator>.Instance;
        // A snapshot taken before the rebuild, since IslandList itself is replaced.
        var before = map.IslandList.ToList();
        // Unity destroys objects at the end of a frame, so one frame must pass before the old
        // islands read as destroyed.
        Run("button Map DoItAgaim", "frames 1");
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null would not
        // see.
        Assert.All(before, island => Assert.True(island == null));
        // Indices go on from the old count: with 12 old islands, the first new one has index 12.
        Assert.Equal(before.Count, map.IslandList[0].index);
        // The true argument includes inactive islands, so every island under IslandRoot must be in
        // the list, in the same order.
        Assert.Equal(map.IslandList, map.IslandRoot.GetComponentsInChildren<IslandHandler>(true));
    }

    [Fact]
    public void TheRecorderPlaysEachEffectInTurn()
    {
        Run("scene 04Game", "set FXRecorder enabled true");
        var label = UnityEngine.Object.FindObjectOfType<FXRecorder>().Label;
        var texts = new List<string>();
        // 8 × 60 = 480 single frames. A text is added only when it differs from the last one kept,
        // so texts holds each distinct label state once.
        for (int i = 0; i < 8 * 60; i++)
        {
            Run("frames 1");
            if (texts.LastOrDefault() != label.text)
                texts.Add(label.text);
        }

        // The label tells the effect and when it starts and ends.
        Assert.Equal(new[] { "", "开始：Effect", "结束：Effect", "开始：Spell", "结束：Spell" }, texts.Select(t => t.Split(' ')[0]));
    }
}
