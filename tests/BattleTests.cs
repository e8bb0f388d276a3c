using System;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The battle, from the bandits' camp (two outlaws, a villager who stands aside and the village hunter
/// fighting with the party): the set-up and the turn bar, a hero's turn, the powers' effects, hits,
/// misses and crits, the others' turns with conditions and traits, the win, the loss, and what
/// hovering shows. Initiative is fixed so that the fighter, the cleric and the hunter act before the
/// outlaws.
/// </summary>
public class BattleTests : RunTest
{
    static TurnManager Turns
    {
        get { return Singleton<TurnManager>.Instance; }
    }

    static CharMainHandle Fighter
    {
        get { return Party.Player1; }
    }

    static CharMainHandle Cleric
    {
        get { return Party.Player2; }
    }

    static CharMainHandle[] Outlaws
    {
        get { return Turns.AllCharacters.Where(x => x.SaveData.CharSide == CharacterSide.Enemy).ToArray(); }
    }

    static CharacterStatHolder Class(AnimatedClassType type)
    {
        return SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList.First(x => x.charClassNew == type);
    }

    /// <summary>A new run's map, the bandits' camp as the quest of a lone island, the landing, and the
    /// choice; the fight's first turn (the fighter's) is ready.</summary>
    void Fight()
    {
        NewRun();
        // Past the first half hour of play a pack comes whole.
        SaveGameManager.GlobalPrefs.SetValue("TotalPlayTime", 3600);
        Fighter.Stats.Initiative = 40;
        Cleric.Stats.Initiative = 30;
        Class(AnimatedClassType.Hunter).Initiative = 20;
        Class(AnimatedClassType.Outlaw).Initiative = 10;
        Land("Bandit Camp");
        Choose("Draw your weapons");
    }

    /// <summary>Plays until the condition holds (at most a minute of game time).</summary>
    void Until(Func<bool> condition)
    {
        for (int i = 0; i < 600 && !condition(); i++)
            Run("wait 0.1");
        Assert.True(condition());
    }

    void TurnOf(CharMainHandle chr, TurnManager.TurnPhases phase)
    {
        Until(() => TurnManager.CurrentPlayer == chr && TurnManager.CurrentPhase == phase && HexManager.Instance.HexList.Any(x => x.CurrentHexState != HexState.Disabled));
    }

    /// <summary>A click on a tile, then the power plays out (its cast comes at most 3 s later).</summary>
    void On(HexTileHandler hex)
    {
        Run("click " + hex.name, "wait 4");
    }

    static HexTileHandler[] Marked(HexState state)
    {
        return HexManager.Instance.HexList.Where(x => x.CurrentHexState == state).ToArray();
    }

    /// <summary>The tile steps away from the hex in one direction, or null where the map ends.</summary>
    static HexTileHandler Step(HexTileHandler hex, int direction, int steps)
    {
        for (int i = 0; i < steps && hex != null; i++)
            hex = hex.Neighbours[direction];
        return hex;
    }

    /// <summary>Puts the character on the tile (the test's set-up, as a map's start would).</summary>
    static void Place(CharMainHandle chr, HexTileHandler hex)
    {
        if (hex.charInside != null && hex.charInside != chr)
            hex.charInside.TeleportToHex(HexManager.Instance.HexList.First(x => x.charInside == null && !HexTileHandler.IsNullOrDisabled(x)));
        chr.TeleportToHex(hex);
    }

    [Fact]
    public void TheFightSpawnsTheCampsPackAndTheAllyAndInitiativeOrdersTheTurnBar()
    {
        Fight();

        Assert.Contains("Speaker/Text: \"Your purse or your life!\"", Output.ToString());
        Assert.Equal(UIManager.GameState.Battle, UIManager.CurrentState);
        Assert.Equal(new[] { AnimatedClassType.Outlaw, AnimatedClassType.Outlaw }, Outlaws.Select(x => x.Stats.charClassNew));
        var shown = Shown();
        // The bar lists the profiles in initiative order; the fighter's, whose turn it is, is open.
        Assert.Contains("turn order: [Fighter], Cleric, Hunter, Outlaw, Outlaw", shown);
        Assert.Equal(new[] { "FIGHTER", "CLERIC", "HUNTER", "OUTLAW", "OUTLAW" },
            Singleton<TopBarGUIHandle>.Instance.GetComponentsInChildren<TopProfileHandle>().Select(x => x.NameLabel.text));
        Assert.Contains("Hunter (Player, AI ally)", shown);
        // The villager of the pack stands aside on a closed tile.
        var villager = SingletonWithFullInspector<BattleSetter>.Instance.Neturals.Single();
        Assert.Equal("NPCVillager", villager.Stats.ClassAsString);
        Assert.Equal(CharacterSide.Neutral, villager.SaveData.CharSide);
        Assert.DoesNotContain(villager, Turns.AllCharacters);
        Assert.Equal(HexState.DisabledFromMap, villager.CurrentHex.CurrentHexState);
        // Melee fighters start with a charge; the fighter's turn begins with his walk marked.
        Assert.All(Turns.AllCharacters, x => Assert.Contains(x.ActiveConditons, c => c.ConditionApplied.Type == ConditionType.MeleeCharge));
        Assert.Contains("battle: round 1, Fighter's turn, Movement phase", shown);
        Assert.Contains("buttons: Walk, Leap, SwitchPlaces", shown);
        Assert.Equal(Fighter.CurrentHex.GetMovementHexes(ConditionManager.GetSpeed(Fighter)).OrderBy(x => x.Index), Marked(HexState.Movable));
        WaitForSave();
    }

    [Fact]
    public void AHeroWalksRalliesHimselfAndKnocksAnOutlawBack()
    {
        Fight();
        var outlaw = Outlaws[0];
        outlaw.Stats.Defense = -50;
        Fighter.Stats.CritChance = 0;

        // A tile with two free tiles to its right: the outlaw is put on the first.
        var walkTo = Marked(HexState.Movable).First(x => Enumerable.Range(1, 2).All(i => Step(x, 1, i) != null && Step(x, 1, i).charInside == null));
        On(walkTo);
        Assert.Equal(walkTo, Fighter.CurrentHex);
        Assert.Equal(TurnManager.TurnPhases.Utility, TurnManager.CurrentPhase);
        Assert.Contains("buttons: Mend, Rally, FireBolt", Shown());

        Run("click Utility2");
        Assert.Contains(Fighter.CurrentHex, Marked(HexState.Targatable));
        On(Fighter.CurrentHex);
        Assert.Contains(Fighter.ActiveConditons, x => x.ConditionApplied.Type == ConditionType.Vigor);
        Assert.Contains("buttons: Strike, HeavyBlow, Sweep", Shown());

        Place(outlaw, Step(walkTo, 1, 1));
        Run("click Attack2");
        Assert.Equal(new[] { outlaw.CurrentHex }, Marked(HexState.Targatable));
        On(outlaw.CurrentHex);
        Assert.Equal(18 - 8, outlaw.CurrentHealth);
        Assert.Equal(Step(walkTo, 1, 2), outlaw.CurrentHex);
        // The charge is spent with the first attack; the power waits two rounds.
        Assert.DoesNotContain(Fighter.ActiveConditons, x => x.ConditionApplied.Type == ConditionType.MeleeCharge);
        Assert.Equal(Cleric, TurnManager.CurrentPlayer);
        Assert.Equal(3, Fighter.RemainingCoolDownOfPower(TurnManager.TurnPhases.Attack, 1));
        WaitForSave();
    }

    [Fact]
    public void PowersSwapPullCureAndTeleportAsTheySay()
    {
        Fight();
        var outlaw = Outlaws[0];
        // The fighter trades places with the cleric.
        Place(Cleric, Step(Fighter.CurrentHex, 2, 2));
        var (fighterWas, clericWas) = (Fighter.CurrentHex, Cleric.CurrentHex);
        Run("click Move2");
        Assert.Contains(clericWas, Marked(HexState.Targatable));
        On(clericWas);
        Assert.Equal(new[] { clericWas, fighterWas }, new[] { Fighter.CurrentHex, Cleric.CurrentHex });
        Assert.Equal(Fighter, Fighter.CurrentHex.charInside);
        Run("click Skip", "wait 1", "click Skip");

        // The cleric draws an outlaw two tiles toward her, then mends the bleeding fighter.
        TurnOf(Cleric, TurnManager.TurnPhases.Movement);
        int direction = Enumerable.Range(0, 6).First(d => Enumerable.Range(1, 3).All(i => Step(Cleric.CurrentHex, d, i) != null && (i == 3 || Step(Cleric.CurrentHex, d, i).charInside == null)));
        Place(outlaw, Step(Cleric.CurrentHex, direction, 3));
        Run("click Move2");
        On(outlaw.CurrentHex);
        Assert.Equal(Step(Cleric.CurrentHex, direction, 1), outlaw.CurrentHex);
        ConditionManager.ApplyCondition(Fighter, ConditionType.Bleeding, outlaw);
        Fighter.CurrentHealth = 20;
        Run("click Utility1");
        On(Fighter.CurrentHex);
        Assert.Equal(25, Fighter.CurrentHealth);
        Assert.DoesNotContain(Fighter.ActiveConditons, x => x.ConditionApplied.Type == ConditionType.Bleeding);
        Run("click Skip");

        // Next round she blinks to a free tile.
        TurnOf(Fighter, TurnManager.TurnPhases.Movement);
        Run("click Skip", "wait 1", "click Skip", "wait 1", "click Skip");
        TurnOf(Cleric, TurnManager.TurnPhases.Movement);
        Run("click Move1");
        var to = Marked(HexState.Targatable).Last();
        Assert.All(Marked(HexState.Targatable), x => Assert.Null(x.charInside));
        On(to);
        Assert.Equal(to, Cleric.CurrentHex);
        Assert.Equal(TurnManager.TurnPhases.Utility, TurnManager.CurrentPhase);
        WaitForSave();
    }

    [Fact]
    public void AttacksMissAndCritByTheirChances()
    {
        Fight();
        var outlaw = Outlaws[0];
        // Against defense 100 the chance to hit is far below zero.
        outlaw.Stats.Defense = 100;
        Run("click Skip", "wait 1", "click Skip");
        TurnOf(Fighter, TurnManager.TurnPhases.Attack);
        Place(outlaw, Fighter.CurrentHex.Neighbours[1]);
        Run("click Attack1");
        On(outlaw.CurrentHex);
        Assert.Equal(18, outlaw.CurrentHealth);
        Assert.Contains("Missed Outlaw", Singleton<HistoryHandle>.Instance.AllHistory.text);

        // With crit 2000 every hit lands in the highest band: two and a half times the damage.
        outlaw.Stats.Defense = -100;
        Cleric.Stats.CritChance = 2000;
        TurnOf(Cleric, TurnManager.TurnPhases.Movement);
        Run("click Skip", "wait 1", "click Skip");
        TurnOf(Cleric, TurnManager.TurnPhases.Attack);
        Place(outlaw, Cleric.CurrentHex.Neighbours[1]);
        Run("click Attack1", "click " + outlaw.CurrentHex.name, "wait 3.2");
        Assert.Equal(18 - 12, outlaw.CurrentHealth);
        Assert.True(Singleton<BattleUIManager>.Instance.CritSplashSprites[0].activeSelf);
        WaitForSave();
    }

    [Fact]
    public void TheAllyAndTheOutlawsTakeTheirTurnsWhileConditionsTickAndTraitsTrigger()
    {
        Fight();
        var (outlaw, hunter) = (Outlaws[0], Turns.AllCharacters.Single(x => x.AIAlly));
        Place(outlaw, Step(Cleric.CurrentHex, 1, 1));
        Place(Outlaws[1], Step(hunter.CurrentHex, 4, 1));
        ConditionManager.ApplyCondition(outlaw, ConditionType.Burning, Fighter);
        // A charging fighter cannot be held; once the charge is gone, he can.
        ConditionManager.ApplyCondition(Cleric, ConditionType.Immobilized, outlaw);
        Assert.Null(ConditionManager.GetActiveCondition(Cleric, ConditionType.Immobilized));
        ConditionManager.RemoveCondition(Cleric, ConditionType.MeleeCharge);
        ConditionManager.ApplyCondition(Cleric, ConditionType.Immobilized, outlaw);
        Run("click Skip", "wait 1", "click Skip", "wait 1", "click Skip");

        // The held cleric's walk passes on its own.
        TurnOf(Cleric, TurnManager.TurnPhases.Utility);
        Assert.DoesNotContain(Cleric.ActiveConditons, x => x.ConditionApplied.Type == ConditionType.Immobilized);
        Run("click Skip", "wait 1", "click Skip");

        // The hunter and the outlaws fight on their own until the fighter's next turn; each outlaw's
        // thick skin hardens at its turn's start, and the fire burns the first once.
        TurnOf(Fighter, TurnManager.TurnPhases.Movement);
        Assert.Equal(2, SaveGameManager.Data.CurrentTurn);
        var log = Singleton<HistoryHandle>.Instance.AllHistory.text;
        Assert.Matches("Hunter casts (Strike|Heavy Blow|Sweep)", log);
        Assert.Matches("OUTLAW'S TURN\\s+\\[2EE615\\]Burning executing on Outlaw\\[-\\]\\s+-\\[FF1930\\]Outlaw takes 3 damage", log);
        Assert.Contains("Outlaw casts Cut", log);
        Assert.Equal(1, ConditionManager.GetActiveCondition(outlaw, ConditionType.Burning).RoundsRemaining);
        Assert.All(Outlaws, x => Assert.NotNull(ConditionManager.GetActiveCondition(x, ConditionType.Aegis)));
        WaitForSave();
    }

    [Fact]
    public void WhenTheLastOutlawFallsTheCampsAfterBattleDialogGoesOn()
    {
        Fight();
        foreach (var outlaw in Outlaws)
        {
            outlaw.CurrentHealth = 1;
            outlaw.Stats.Defense = -100;
        }
        Run("click Skip", "wait 1", "click Skip");
        TurnOf(Fighter, TurnManager.TurnPhases.Attack);
        // One sweep fells both: two humans killed by the fighter earn him their bane.
        Place(Outlaws[0], Fighter.CurrentHex.Neighbours[1]);
        Place(Outlaws[1], Fighter.CurrentHex.Neighbours[2]);
        Run("click Attack3");
        On(Outlaws[0].CurrentHex);
        Run("wait 3");

        Assert.Equal(UIManager.GameState.Dialog, UIManager.CurrentState);
        var shown = Shown();
        Assert.Contains("Story: \"The outlaws flee into the woods and leave their loot behind.\"", shown);
        Assert.Contains("RewardBox(Clone): \"Fighter gained Outlaws' Bane\\n\\nOutlaws whisper this hero's name.\" [Unlock]", shown);
        Assert.DoesNotContain(Cleric.CharacterUpgrades, x => x.Name == "Outlaws' Bane");
        // The won battle reaches its Steam achievement (offline: no store to tell).
        Assert.Contains("Victor", SaveGameManager.Data.PersonaUsedPerChar[4]);
        Assert.False(Singleton<BattleUIManager>.Instance.gameObject.activeSelf);
        WaitForSave();
        // The counts as the code keeps them: the run's per hero, the won battles over all runs.
        Assert.Equal(2, (int)Read("Save1.savj")["EncounterDict"]["Ac|Lcl0RaceKillHuman"]);
        Assert.Equal(1, (int)Read("Player1.savj")["__GloAc|GlbBattleWon"]);
    }

    [Fact]
    public void FLYWinsAtOnceAndTheNextLandingClearsTheCampsVillagerFromTheBoard()
    {
        Fight();
        Run("key F+L+Y", "wait 1");
        Assert.True(EncounterManager.CheatUsed);
        Assert.Contains("Story: \"The outlaws flee into the woods and leave their loot behind.\"", Shown());
        Assert.Contains("--Battle Ends--", Singleton<HistoryHandle>.Instance.AllHistory.text);
        Assert.False(SaveGameManager.HasEncounterVariable("Ac|LclUntKill"));

        Choose("Set sail");
        Run("wait 5");
        Land("Quiet Shore");
        Assert.Contains("Gulls circle over an empty beach.", Shown());
        Assert.Empty(SingletonWithFullInspector<BattleSetter>.Instance.Neturals);
        WaitForSave();
    }

    [Fact]
    public void AFallenHeroLeavesThePartyAndWithBothFallenTheGameEnds()
    {
        Fight();
        Cleric.TakeDamage(Cleric.CurrentHealth);
        Run("wait 1");
        Assert.Equal(new[] { Fighter }, PartyManager.AllParty);
        Assert.True(Party.Player2IsDead);
        Assert.False(Cleric.gameObject.activeSelf);
        Assert.DoesNotContain(Cleric, Turns.AllCharacters);
        Assert.Contains("turn order: [Fighter], Hunter, Outlaw, Outlaw", Shown());
        Assert.Equal(UIManager.GameState.Battle, UIManager.CurrentState);

        Fighter.TakeDamage(Fighter.CurrentHealth);
        Run("wait 2");
        // The end screen: both tombs, the score (a new high score, kept), and the run is over.
        var shown = Shown();
        Assert.Contains("UI/EndGame/Tomb1: [Fighter Tomb]", shown);
        Assert.Contains("UI/EndGame/Tomb2/Name: \"Cleric\"", shown);
        var score = SaveGameManager.GlobalPrefs.GetValue<int>(EndGameScreenHandle.HighScore, 0);
        Assert.True(score > 0);
        Assert.Contains("UI/EndGame/Score: \"[000000]得分[-]" + score + "\"", shown);
        Assert.Contains("UI/EndGame/HighScore: \"New high score!\"", shown);
        Assert.Contains("UI/EndGame/NoReward: \"Nothing new was unlocked.\"", shown);
        Assert.False(SaveGameManager.HasSavedState());
        Run("click EndGame/Restart");
        Assert.Equal("02CharacterSelector", Application.loadedLevelName);
        WaitForSave();
    }

    [Fact]
    public void HoveringShowsAUnitsCardSheetHealthAndConditions()
    {
        Fight();
        var outlaw = Outlaws[0];
        Run("hover " + outlaw.CurrentHex.name);
        Assert.Contains("turn order: [Fighter], Cleric, Hunter, [Outlaw], Outlaw", Shown());
        outlaw.ProfileHandle.SheetControl.SendMessage("OnHover", true);
        Assert.Equal("[b]Outlaw[/b] Outlaw\nHealth 18/18\nAttack 4  Defense 2  Crit 5\nSpeed 3  Initiative 10\nThick Skin", outlaw.ProfileHandle.SheetControl.SheetLabel.text);

        // The fighter's bar: his health and, under it, the conditions he has (hovered: what it does).
        ConditionManager.ApplyCondition(Fighter, ConditionType.Vigor);
        Fighter.TakeDamage(6);
        var bars = (System.Collections.Generic.Dictionary<CharMainHandle, HealthBarHandle>)typeof(BattleUIManager)
            .GetField("HealthBarDictionary", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(Singleton<BattleUIManager>.Instance);
        Assert.Equal(0.8f, bars[Fighter].Slider.value, 3);
        var icons = bars[Fighter].Grid.GetComponentsInChildren<UI2DSprite>().Where(x => x.transform.parent == bars[Fighter].Grid);
        Assert.Equal(new[] { "MeleeCharge", "Vigor" }, icons.Select(x => x.sprite2D.name));
        icons.Last().SendMessage("OnHover", true);
        Assert.Equal("Vigor\n\nCannot be poisoned, burnt, bled or tormented.", Singleton<MyToolTip>.Instance.Label.text);
        Assert.True(Singleton<MyToolTip>.Instance.Box.activeSelf);

        // Bleeding and poison together turn into agony, and the bar shows it in their place.
        ConditionManager.ApplyCondition(outlaw, ConditionType.Bleeding, Fighter);
        ConditionManager.ApplyCondition(outlaw, ConditionType.Poison, Fighter);
        Run("wait 1");
        Assert.Equal(new[] { "MeleeCharge", "Agony" }, bars[outlaw].Grid.GetComponentsInChildren<UI2DSprite>().Where(x => x.transform.parent == bars[outlaw].Grid).Select(x => x.sprite2D.name));

        // The conditions button opens the help screen, which lists them all.
        Run("click ConditionList");
        Assert.True(Singleton<HelpScreenHandle>.Instance.HelpScreen.activeSelf);
        WaitForSave();
    }

    [Fact]
    public void ABattleLeftByQuittingGoesOnAfterContinueWithoutTheTipsItShowedOnce()
    {
        Fight();
        // The first battle's tips: one a phase of a hero's turn, and the skip where no enemy is in reach.
        Assert.Contains("TutorialTip(Clone)/Header: \"Move\"", Shown());
        // The battle is saved as each phase ends.
        ConditionManager.ApplyCondition(Outlaws[0], ConditionType.Burning, Fighter);
        On(Marked(HexState.Movable).First());
        Assert.Contains("TutorialTip(Clone)/Header: \"Powers\"", Shown());
        Run("click Skip", "wait 1");
        var before = Shown();
        Assert.Contains("TutorialTip(Clone)/Header: \"Attack\"", before);
        Assert.Contains("TutorialTip(Clone)/Header: \"Skip\"", before);
        Assert.Matches("--Battle Starts--[\\s\\S]*ROUND 1\\s+FIGHTER'S TURN", Singleton<HistoryHandle>.Instance.AllHistory.text);
        WaitForSave();
        Restart();
        Run("scene 01MainMenu", "click Continue", "wait 6");

        Assert.Equal(UIManager.GameState.Battle, UIManager.CurrentState);
        var shown = Shown();
        Assert.Contains("battle: round 1, Fighter's turn, Attack phase", shown);
        Assert.Equal(before.Split('\n').Where(x => x.Contains(" on Hex ")), shown.Split('\n').Where(x => x.Contains(" on Hex ")));
        Assert.DoesNotContain("TutorialTip", shown);
        WaitForSave();
    }

    [Fact]
    public void TheBattlesOptionsPauseItsTilesItsHelpTogglesAndItsErrorsShow()
    {
        Fight();
        var hex = Marked(HexState.Movable).First();
        Run("click Battle/Options");
        Assert.True(PauseMenu.IsPaused);
        On(hex);
        Assert.NotEqual(hex, Fighter.CurrentHex);
        Run("click Battle/Options");
        On(hex);
        Assert.Equal(hex, Fighter.CurrentHex);

        Run("click Battle/Help");
        Assert.True(Singleton<HelpScreenHandle>.Instance.HelpScreen.activeSelf);
        Run("click Battle/Help");
        Assert.False(Singleton<HelpScreenHandle>.Instance.HelpScreen.activeSelf);

        // An error in a battle: the log tells whose turn it came in.
        var log = "";
        LogCallback note = (text, stack, type) => log += text + "\n";
        Application.logMessageReceived += note;
        Debug.LogError("A tile lost its neighbours.");
        Application.logMessageReceived -= note;
        Assert.Contains("CurrenPlayer Fighter", log);
        WaitForSave();
    }

    // Powers the data holds none of yet, and a battle saved after a swap and a death.

    [Fact]
    public void AnAfterBurnerMoveAHealsTooltipAndAnInvulnerableOutlawGoAsTheySay()
    {
        Fight();
        // A heal with no tooltip row tells what it does.
        var mend = Fighter.Stats.MiscPowers[0];
        mend.Name = "First Aid";
        mend.ResetGeneratedTooltip();
        Run("hover Utility1");
        Assert.StartsWith("[b]First Aid[/b]\n对盟友治疗 5 点HP;", Singleton<MyToolTip>.Instance.Label.text);

        // An AfterBurner leap that leaves out the last tile still ends on it.
        Fighter.Stats.MovePowers[0].Effects = new EffectBase[] { new AfterBurnerEffect { UseTheEffectForLastHex = false } };
        Run("click Move1");
        var to = Marked(HexState.Targatable).First(x => Fighter.CurrentHex.PathToGivenHexInHexes(x).Count() == 3);
        On(to);
        Until(() => TurnManager.CurrentPhase == TurnManager.TurnPhases.Utility);
        Assert.Equal(to, Fighter.CurrentHex);
        Assert.Equal(Fighter, to.charInside);

        // An outlaw made invulnerable by the other cannot be struck; the other can.
        var near = Fighter.CurrentHex.Neighbours.Where(x => !HexTileHandler.IsNullOrDisabled(x)).ToArray();
        Place(Outlaws[0], near[0]);
        Place(Outlaws[1], near[1]);
        ConditionManager.ApplyCondition(Outlaws[0], ConditionType.Invulnerability, Outlaws[1]);
        Run("click Skip", "wait 1", "click Attack1");
        Assert.Equal(new[] { near[1] }, Marked(HexState.Targatable));
        WaitForSave();
    }

    [Fact]
    public void ABattleSavedAfterASwapAndADeathGoesOnWithTheHeroWhereHeStood()
    {
        Fight();
        // The fighter trades places with the cleric, who then falls on the fighter's tile.
        var start = Cleric.CurrentHex;
        Place(Fighter, start.Neighbours.First(x => !HexTileHandler.IsNullOrDisabled(x) && x.charInside == null));
        var fell = Fighter.CurrentHex.Index;
        Run("click Move2");
        On(start);
        Cleric.TakeDamage(Cleric.CurrentHealth);
        Run("wait 1", "click Skip");
        WaitForSave();
        Restart();
        Run("scene 01MainMenu", "click Continue", "wait 6");

        Assert.Equal(start.Index, Fighter.CurrentHex.Index);
        Assert.Equal(Fighter, Fighter.CurrentHex.charInside);
        Assert.Null(HexManager.Instance.HexList[fell].charInside);
        WaitForSave();
    }
}
