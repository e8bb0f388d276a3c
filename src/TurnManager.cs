using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using Parse;
using System.Linq;
using System;

/// <summary>
/// keeps track of the turns and etc.
/// a list of all characters in the battle is created(this also includes all the enemies)
/// in the beginning each char will be given a random initiative. Characters are then sorted based on their initiative
/// </summary>
public class TurnManager : Singleton<TurnManager>
{
    public List<CharMainHandle> AllCharacters;

    bool MatchEnded;

    float BattleStartTime;

    /// <summary>
    /// movement, attacking, item(misc) phases enum
    /// </summary>
    public enum TurnPhases { Movement, Utility, Attack };

    /// <summary>
    /// The movement phase of the current character started if there are listeners
    /// </summary>
    public static event EventManager.EventHandler MovementStart;
    /// <summary>
    /// The movement phase of the current character finished if there are listeners
    /// </summary>
    public static event EventManager.EventHandler MovementEnd;

    /// <summary>
    /// The misc or item phase of the current character started if there are listeners
    /// </summary>
    public static event EventManager.EventHandler MiscStart;
    /// <summary>
    /// The misc or item phase of the current character finished if there are listeners
    /// </summary>
    public static event EventManager.EventHandler MiscEnd;


    /// <summary>
    /// The attack phase of the current character started if there are listeners
    /// </summary>
    public static event EventManager.EventHandler AttackStart;
    /// <summary>
    /// he attack phase of the current character finished if there are listeners
    /// </summary>
    public static event EventManager.EventHandler AttackEnd;

    /// <summary>
    /// The whole (attack+misc+movement) phase of the current character ended if there are listeners
    /// </summary>
    public static event EventManager.EventHandler TurnEnds;

    /// <summary>
    /// The whole (attack+misc+movement) phase of the current character started if there are listeners
    /// </summary>
    public static event EventManager.EventHandler TurnStarts;

    /// <summary>
    /// The battle started if there are listeners
    /// </summary>
    public static event EventManager.EventHandler BattleStarts;

    /// <summary>
    /// The battle ended if there are listeners
    /// </summary>
    public static event EventManager.EventHandler BattleEnds;

    public static event EventManager.EventHandler PhaseEnd;

    public static CharMainHandle CurrentPlayer { get; private set; }

    /// <summary>
    /// gets the current phase from save instance
    /// </summary>
    public static TurnPhases CurrentPhase
    {
        // The phase is kept in save data so that a loaded battle resumes in the same phase.
        get { return SaveGameManager.Data.CurrentPhase; }
        set { SaveGameManager.Data.CurrentPhase = value; }
    }

    CharMainHandle EnrageChar;
    public bool DontSkipPhaseOnce;

    /// <summary>   
    /// this is run at the beginning of the battle
    /// orders the guys by initiative plus a random roll
    /// and puts each of them into his current hex
    ///Starts the turn and first phase and such
    /// </summary>
    public void StartBattle() //order speed
    {
        #region listAll_inhereHealthbarInit
        MatchEnded = false;
        EnrageChar = null;
        SaveGameManager.Data.CurrentTurn = 0;
        // Starting at -1 makes GetNextPlayer pick index 0 first, and that pick counts as round 1
        // in StartTurn.
        SaveGameManager.Data.lastPickedPlayer = -1;
        BattleStartTime = Time.time;
        SingletonWithFullInspector<AchievementManager>.Instance.ClearBattleAchivements();
        Singleton<HistoryHandle>.Instance.AddCombatLog("--Battle Starts--");
        
        List<Pair<CharMainHandle, int>> init = new List<Pair<CharMainHandle, int>>(AllCharacters.Count);
        foreach (CharMainHandle chr in AllCharacters)
        {
            // Initiative is the base stat plus a roll plus the trait modifier. Random.Range with
            // ints excludes the upper bound, so the roll is 0 to 4. For example, base 7, roll 3
            // and modifier 1 give 11.
            init.Add(new Pair<CharMainHandle, int>(chr, chr.Stats.Initiative + UnityEngine.Random.Range(0, 5) + TraitManager.StatModifier(chr, CharacterStats.Initiative)));
        }

        // OrderBy is stable, so characters with equal totals keep their previous relative order.
        AllCharacters = (from x in init
                          orderby x.Second descending
                          select x.First).ToList();

        //clear hexes so they dont stuck to old guys
        foreach (CharMainHandle chr in AllCharacters)
        {
            // Dead player characters are left out here so that they do not claim a hex.
            if (chr.CurrentHealth <= 0 && chr.SaveData.CharSide == CharacterSide.Player)
            {
                continue;
            }
            if (chr.CurrentHex == null)
            {
                Debug.LogError("TurnManager:StartBattle : " + chr.name + " had no currentHex");
                chr.CurrentHex = Singleton<HexManager>.Instance.GetHexByStartIndex(0, chr.SaveData.CharSide == CharacterSide.Player);
            }
            chr.CurrentHex.charInside = chr;
        }

        Singleton<TopBarGUIHandle>.Instance.FillTopWithCharacters();
        #endregion
        if (!AllCharacters.Where(x => x.SaveData.CharSide == CharacterSide.Enemy).Any())
        {//if there are no enemies in the battle
            Debug.LogError("We start the fight with no enemies!!!");
            MatchEnded = true;
            StartCoroutine(CallEndGameGUI(true));
            return;
        }
        CurrentPlayer = AllCharacters[0];


        foreach (CharMainHandle chr in AllCharacters)
        {
            // Only negative health is raised to 1; an enemy at exactly 0 stays at 0 and is skipped
            // as dead by GetNextPlayer.
            if(chr.SaveData.CharSide == CharacterSide.Enemy && chr.CurrentHealth<0)
            {
                chr.CurrentHealth = 1;
            }
            // All() is true for an empty list, so a character with no attack powers also gets
            // MeleeCharge.
            if(chr.Stats.AttackPowers.All(x=>x.Range<=1))
            {
                ConditionManager.ApplyCondition(chr, ConditionType.MeleeCharge, chr);
            }
        }
        
        // StartTurn runs before BattleStarts, so listeners already see the first player and the
        // Movement phase.
        StartTurn();
        if (BattleStarts != null)
        {
            BattleStarts();
        }

        SoundManager.PlayMenuSound(SoundManager.MenuSoundDic.CombatStart);
        SaveGameManager.SaveBattleGuys();
        SaveGameManager.SaveTurnOrder();
    }

    public void ContinueLoadedBattle()
    {
        MatchEnded = false;
        BattleStartTime = Time.time;


        //clear hexes so they dont stuck to old guys
        foreach (CharMainHandle chr in AllCharacters)
        {
            if (chr.CurrentHex == null)
            {
                Debug.LogError("TurnManager:ContinueLoadedBattle : " + chr.name + " had no currentHex");
                chr.CurrentHex = Singleton<HexManager>.Instance.GetHexByStartIndex(0, chr.SaveData.CharSide == CharacterSide.Player);
            }
            chr.CurrentHex.charInside = chr;
        }

        Singleton<TopBarGUIHandle>.Instance.FillTopWithCharacters();


        foreach (CharMainHandle chr in Singleton<SaveGameManager>.Instance.AllCharactersWithDead)
        {
            chr.RestoreSaveSecondPhase();
        }

        // The saved index is used only when it is within the list; otherwise the first character
        // in the order takes the turn.
        if (AllCharacters.Count > SaveGameManager.Data.lastPickedPlayer && SaveGameManager.Data.lastPickedPlayer >= 0)
        {
            CurrentPlayer = AllCharacters[SaveGameManager.Data.lastPickedPlayer];
        }
        else
        {
            CurrentPlayer = AllCharacters[0];
        }
        // Passing the saved phase ends it and restarts it, firing its end event (and, for
        // Movement, a MobilityPhaseEnd duration reduction) before its start event.
        SetPhase(CurrentPhase);

        if (BattleStarts != null)
        {
            BattleStarts();
        }
        SoundManager.PlayMenuSound(SoundManager.MenuSoundDic.CombatStart);
    }

    #region playTurn

    /// <summary>
    /// called everytime a new turn is starting
    /// sets the current player by look at the initiative and if its the first turn then it picks the guy with highest one
    /// other wise it looks down the line of the next guy in the list of all guys
    /// it then sets the current phase to movement(default phase)
    /// </summary>
    private void StartTurn()
    {
        CurrentPlayer = GetNextPlayer();
        // A new round is counted whenever the pick lands on index 0.
        if (SaveGameManager.Data.lastPickedPlayer == 0)
        {
            SaveGameManager.Data.CurrentTurn++;
            Singleton<HistoryHandle>.Instance.AddCombatLog(Localization.Format("ROUND {0}", SaveGameManager.Data.CurrentTurn));
        }
        SingletonWithFullInspector<TraitManager>.Instance.TurnLock.Clear();
        Singleton<HistoryHandle>.Instance.AddCombatLog(Localization.Format("{0}'S TURN", CurrentPlayer.name.ToUpper()));
        CurrentPlayer.DecreaseCoolDowns();
        ConditionManager.ActivateConditionsByExecutionTime(CurrentPlayer, ConditionExecuteMoment.TargetTurnStart, null);
        ConditionManager.ReduceConditionDurations(CurrentPlayer, ConditionReduceTime.ApplierTurnStart);
        TraitManager.CharTurnStarted(CurrentPlayer);
        SetPhase(TurnPhases.Movement);
        Singleton<BlindController>.Instance.GoBlind(CurrentPlayer.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Blind));
        SoundManager.PlayTurnStart();
        if (TurnStarts != null)
        {
            TurnStarts();
        }
    }

    /// <summary>
    /// sets the phase and invokes the current phase's respective events
    /// </summary>
    /// <param name="phase">phase to be set</param>
    void SetPhase(TurnPhases phase)
    {
        // The phase being left is read from the stored CurrentPhase, so setting the same phase
        // again reruns both its end and its start.
        switch (CurrentPhase)
        { //current phase
            case TurnPhases.Movement:
                if (MovementEnd != null)
                {
                    MovementEnd();
                }
                ConditionManager.ReduceConditionDurations(CurrentPlayer, ConditionReduceTime.MobilityPhaseEnd);
                break;
            case TurnPhases.Utility:
                if (MiscEnd != null)
                {
                    MiscEnd();
                }
                break;
            case TurnPhases.Attack:
                if (AttackEnd != null)
                {
                    AttackEnd();
                }
                break;
        }
        CurrentPhase = phase;
        switch (phase)
        {//want to set
            case TurnPhases.Movement:
                if (MovementStart != null)
                {
                    MovementStart();
                }
                ConditionManager.ActivateConditionsByExecutionTime(CurrentPlayer, ConditionExecuteMoment.TargetMovePhase, (skip) =>
                {
                    // If conditions at phase start killed the character, nothing advances here;
                    // RemoveDeadCharacterFromTurnOrder schedules EndTurn for the current player.
                    if (CurrentPlayer.CurrentHealth <= 0) return;
                    // On a skipped phase, AI characters end it themselves, while human players are
                    // shown a phase-passed notice and must end it.
                    if (!skip)//begin movement phase
                        CurrentPlayer.DoMovementTurn();
                    else if (CurrentPlayer.hasAI)
                        EndPhase(CurrentPlayer);
                    else
                        Singleton<UIManager>.Instance.BattleUI.ShowPhasePassed(CurrentPlayer);
                });
                break;
            case TurnPhases.Utility://items
                if (MiscStart != null)
                {
                    MiscStart();
                }
                ConditionManager.ActivateConditionsByExecutionTime(CurrentPlayer, ConditionExecuteMoment.TargetUtilityPhase, (skip) =>
                {
                    if (CurrentPlayer.CurrentHealth <= 0) return;
                    if (!skip)
                        CurrentPlayer.DoAttackTurn();
                    else if (CurrentPlayer.hasAI)
                        EndPhase(CurrentPlayer);
                    else
                        Singleton<UIManager>.Instance.BattleUI.ShowPhasePassed(CurrentPlayer);
                });
                break;
            case TurnPhases.Attack:
                if (AttackStart != null)
                {
                    AttackStart();
                }
                ConditionManager.ActivateConditionsByExecutionTime(CurrentPlayer, ConditionExecuteMoment.TargetAttackPhase, (skip) =>
                {
                    if (CurrentPlayer.CurrentHealth <= 0) return;
                    if (!skip)
                        CurrentPlayer.DoAttackTurn();
                    else if (CurrentPlayer.hasAI)
                        EndPhase(CurrentPlayer);
                    else
                        Singleton<UIManager>.Instance.BattleUI.ShowPhasePassed(CurrentPlayer);
                });
                break;
        }
    }

    public void EndPhase(CharMainHandle chr)
    {
        // Calls for anyone but the current player are ignored, including a watchdog call armed on
        // an earlier turn.
        if (chr != CurrentPlayer) return;
        CancelMakeSure();
        TraitManager.CharPhaseEnd(CurrentPlayer);
        Singleton<HexManager>.Instance.TurnOffHighlight();
        // Traits and highlights are still cleaned up after the match ends, but no further phase is
        // started.
        if (MatchEnded) return;
        // PhaseEnd fires before the 0.2 s delay ends, so listeners still see the old CurrentPhase.
        StartCoroutine(EndPhaseHelper());

        if (PhaseEnd != null)
        {
            PhaseEnd();
        }
    }

    /// <summary>
    /// Helper function for <see cref="EndPhase(CharMainHandle)"/>
    /// makes a switch statement to move to next phase
    /// </summary>
    /// <returns>coroutine, see <see cref="UnityEngine.Coroutine"/></returns>
    IEnumerator EndPhaseHelper()
    {
        yield return new WaitForSeconds(0.2f);

        // The enrage flagged by a death is applied at the next phase end. Everking never receives
        // it.
        if (EnrageChar != null)
        {
            if(EnrageChar.Stats.charClassNew != AnimatedClassType.Everking)
                ConditionManager.ApplyCondition(EnrageChar, ConditionType.Enrage, null);
            EnrageChar = null;
        }
        
        // The flag is cleared first, so the same phase repeats only once instead of advancing.
        if (DontSkipPhaseOnce)
        {
            DontSkipPhaseOnce = false;
            SetPhase(CurrentPhase);
            yield break;
        }



        SaveGameManager.SaveBattleGuys();
        Singleton<HistoryHandle>.Instance.AddCombatLog("--End of " + CurrentPhase + " phase--");
        switch (CurrentPhase)
        {
            case TurnPhases.Movement:
                //utility    
                SetPhase(TurnPhases.Utility);
                break;
            case TurnPhases.Utility:
                //attack
                SetPhase(TurnPhases.Attack);
                break;
            case TurnPhases.Attack:
                //start next guy's turn
                EndTurn();
                break;
        }
    }

    /// <summary>
    /// when a turn is over the next player is picked from the initiative list and $onto the next turn
    /// </summary>
    void EndTurn()
    {
        ConditionManager.ActivateConditionsByExecutionTime(CurrentPlayer, ConditionExecuteMoment.TargetTurnEnd, null);
        ConditionManager.ReduceConditionDurations(CurrentPlayer, ConditionReduceTime.TargetTurnEnd);

        CharMainHandle.ClearCharmFX();
        if (TurnEnds != null)
        {
            TurnEnds();
        }
        StartTurn();
    }

    CharMainHandle GetNextPlayer()
    {
        // C# remainder keeps the sign of the dividend, so an index below -1 can stay negative,
        // which the next check clamps. At least one living character must remain, or the recursion
        // below never ends.
        SaveGameManager.Data.lastPickedPlayer = (SaveGameManager.Data.lastPickedPlayer + 1) % AllCharacters.Count;
        if (SaveGameManager.Data.lastPickedPlayer < 0)
            SaveGameManager.Data.lastPickedPlayer = 0;
        if (AllCharacters.Count < SaveGameManager.Data.lastPickedPlayer)
        {
            return AllCharacters.FirstOrDefault() ?? CurrentPlayer;
        }
        CharMainHandle nextPlayer = AllCharacters[SaveGameManager.Data.lastPickedPlayer];
        if (nextPlayer.CurrentHealth <= 0)
        {//dead
            return GetNextPlayer();
        }
        return nextPlayer;
    }

    /// <summary>
    /// Returns the character after chr, wrapping to the start. If chr is not in the list, it
    /// returns the first character.
    /// </summary>
    CharMainHandle PeekNextPlayer(CharMainHandle chr)
    {
        for (int i = 0; i < AllCharacters.Count; i++)
        {
            if (AllCharacters[i] == chr)
            {
                var nextIndex = (i + 1) % AllCharacters.Count;
                return AllCharacters[nextIndex];
            }
        }

        return AllCharacters[0];
    }

    public CharMainHandle GetRandomPlayerBySide(CharacterSide side)
    {
        foreach (CharMainHandle item in AllCharacters)
        {
            if (item.SaveData.CharSide == side)
                return item;
        }
        return null;
    }



    public void RemoveDeadCharacterFromTurnOrder(CharMainHandle chr)
    {
        // Peeking must happen before removal. Conditions chr cast are handed to the next in line
        // so they keep their caster.
        var nextinLine = PeekNextPlayer(chr);
        if (nextinLine == chr)
        {
            Debug.LogError("RemoveDeadCharacterFromTurnOrder nextinLine is the same guy?");
            nextinLine = AllCharacters.FirstOrDefault(x => x != chr);
            if (nextinLine == null)
                Debug.LogError("RemoveDeadCharacterFromTurnOrder there is noone else in turn");
        }
        
        var deadIndex = AllCharacters.IndexOf(chr);

        // Shifting the index down keeps the turn on track. For example, in order A,B,C with B
        // current (index 1), if A or B dies the index becomes 0, and after removal the next pick,
        // index 1, is C.
        if (deadIndex <= SaveGameManager.Data.lastPickedPlayer)
            SaveGameManager.Data.lastPickedPlayer--;
        SingletonWithFullInspector<AchievementManager>.Instance.AddGuyKilled(chr);
        
        //transport conditions
        if (nextinLine != null)
        {
            foreach (var item in chr.CastedConditions)
            {
                nextinLine.CastedConditions.Add(item);
                item.Caster = nextinLine;
            }
        }

        // ToArray is used because Remove changes ActiveConditons while it is being iterated.
        foreach (var item in chr.ActiveConditons.ToArray())
        {
            item.Remove();
        }
        iTween.Stop(chr.gameObject);

        AllCharacters.Remove(chr);

        SaveGameManager.SaveTurnOrder();

        // Fallen player heroes leave the party. AI allies and enemies are recycled instead.
        if (chr.SaveData.CharSide == CharacterSide.Player && !chr.AIAlly)
        {
            SingletonWithFullInspector<PartyManager>.Instance.RemoveDeadHero(chr);
            if(!SingletonWithFullInspector<GameSettings>.Instance.QuickBattle)
                SaveGameManager.SaveTeam();
        }
        else
        {
            chr.Recycle();
        }
        TraitManager.ClearAuraCache();
        // The battle goes on only while at least one player is alive and chr's side still has
        // members.
        if (!SingletonWithFullInspector<PartyManager>.Instance.Player1IsDead
            || !SingletonWithFullInspector<PartyManager>.Instance.Player2IsDead)
        {
            var teamOfChr = AllCharacters.Where(x => x.SaveData.CharSide == chr.SaveData.CharSide);

            if (teamOfChr.Any())
            {
                // A lone surviving enemy is marked to be enraged at the next phase end.
                if (chr.SaveData.CharSide == CharacterSide.Enemy && !teamOfChr.Skip(1).Any())
                {
                    EnrageChar = teamOfChr.First();
                }
                if (chr == CurrentPlayer)
                {
                    // Invoke looks the method up by name, so renaming EndTurn silently breaks this
                    // call.
                    Invoke("EndTurn", 1.5f);
                }

                return;
            }
        }

        // Reaching this point means chr's side is gone or both players are dead. The fight is won
        // only if chr was an enemy.
        EndBattle(chr.SaveData.CharSide == CharacterSide.Enemy);
    }

    private void EndBattle(bool WonTheFight)
    {
        CurrentPlayer.ClearRewindFX();
        MatchEnded = true;
        StartCoroutine(CallEndGameGUI(WonTheFight));
    }
    
    IEnumerator CallEndGameGUI(bool WonTheFight)
    {
        // The 1.5 s delay matches the delayed EndTurn above, so the last action can play out
        // before the end screen.
        yield return new WaitForSeconds(1.5f);
        Singleton<HexManager>.Instance.CleanMovementHex(true);
        Singleton<BattleUIManager>.Instance.ShowBattleEndGUI(WonTheFight);
    }

    public void EndBattleCleanUp()
    {
        Singleton<BlindController>.Instance.GoBlind(false);
        foreach (CharMainHandle chr in AllCharacters)
        {
            chr.RemoveAllConditions();
        }
        MatchEnded = true;
        SingletonWithFullInspector<AchievementManager>.Instance.BattleWonCount();
        SoundManager.PlayMenuSound(SoundManager.MenuSoundDic.CombatEnd);
        Singleton<HistoryHandle>.Instance.AddCombatLog("--Battle Ends--");
        SaveGameManager.RepopulateAllCharactersWithDead();
        SaveGameManager.SaveEnemies();
        SaveGameManager.SaveBattleGuys();
        
        if (BattleEnds != null)
        {
            BattleEnds();
        }
    }
    /// <summary>
    /// Only characters still in the turn order are destroyed; dead ones were already removed or
    /// recycled.
    /// </summary>
    void OnDestroy()
    {
        foreach (CharMainHandle chr in AllCharacters)
        {
            if (chr != null)
            {
                Destroy(chr.gameObject);
            }
        }
    }

    CharMainHandle makeSureChar;
    /// <summary>
    /// This is a watchdog. After 10 s it forces EndPhase for the character that was current when it
    /// was armed. Each call schedules another Invoke.
    /// </summary>
    public void MakeSureGameDoesnotStuck()
    {
        makeSureChar = CurrentPlayer;
        Invoke("MakeSureGameDoesNotStuckHelper", 10);
    }
    void MakeSureGameDoesNotStuckHelper()
    {
        print("Game Stuck!! Force skiping phase");
        EndPhase(makeSureChar);
    }
    void CancelMakeSure()
    {
        // CancelInvoke by name stops every pending watchdog call at once.
        CancelInvoke("MakeSureGameDoesNotStuckHelper");
    }
    #endregion
}
