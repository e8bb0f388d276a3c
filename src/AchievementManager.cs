/*
 * Keeps gameplay counters in save-game variables and grants configured rewards once every trigger
 * of an achievement is satisfied. Game code calls the public counting methods, which route through
 * SaveGlobalOnly, SaveForScore and SaveForPlayer to write a global counter, an unprefixed score
 * counter and per-party-slot counters (plus a per-battle dictionary), and to set dirty flags in
 * SaveGameManager.Data. CheckAchievements later evaluates only the dirty scopes; each trigger
 * reads the scope chosen by its CountType, and a granted achievement's id is stored so it is not
 * given twice. GetScore turns the score counters and alliance levels into a final number, and
 * GivePersonaToCharacter applies persona rewards with an optional duration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FullInspector;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;


public class AchievementManager : SingletonWithFullInspector<AchievementManager>
{
    /// <summary>
    /// Achievement definitions edited in the inspector; each entry pairs a trigger list with a
    /// reward list, and its id is built from its reward names.
    /// </summary>
    [InspectorDatabaseEditor]
    public Achivement[] Achivements;
    /// <summary>
    /// Key fragments for the counter names. Stored names are AchivementKey + Global or Local + key,
    /// and per-character keys are also prefixed with the party slot index, e.g. a hit by slot 1 is
    /// stored as "Ac|Lcl1Hit".
    /// </summary>
    public const string RaceKill = "RaceKill";
    public const string CharKill = "ChrKill";
    private const string IslandVisitedConst = "IslVst";
    private const string Local = "Lcl";
    private const string Global = "Glb";

    private const string UnitKill = "UntKill";
    private const string AchivementKey = "Ac|";

    /// <summary>
    /// Multipliers applied by GetScore to score counters; the three reputation values are added
    /// cumulatively per race, so a race at level 3 earns all three.
    /// </summary>
    public int PointPerFrag = 2;
    public int PointPerDust = 4;
    public int PointPerFood = 6;
    public int PointPerRune = 10;
    public int PointPerVornUnit = 5;
    public int PointPerJarl = 50;
    public int PointPerKing = 500;
    public int PointPerUnityKill = 3;
    public int PointPerIsland = 10;
    public int PointPerRepLow = 20;
    public int PointPerRepMed = 40;
    public int PointPerRepHigh = 60;
    public int PointForEverking = 1000;

    /// <summary>
    /// Resolves RandomRange count triggers to a fixed target before any check runs. The rolled
    /// value is kept in PersonaRandoms under the achievement id, so reloading a save reuses the
    /// same target instead of rolling again.
    /// </summary>
    private void Start()
    {
        foreach (var a in Achivements)
        {
            foreach (var t in a.Triggers)//也就是Trigger的对象
            {
                if (t is AchivementTriggerWithCount)
                {
                    var trig = t as AchivementTriggerWithCount;
                    if (trig.countType == AchivementTriggerWithCount.CountComparison.RandomRange)
                    {
                        // The key is per achievement, not per trigger, so a second RandomRange
                        // trigger in the same achievement finds the first one's stored value and
                        // gets the same target.
                        var key = a.GetUniqueId();
                        var randomValue = SaveGameManager.Data.PersonaRandoms.GetOrDefault(key, -1);
                        if (randomValue == -1)
                        {
                            // Unity's integer Random.Range excludes the maximum: with count 3 and
                            // RandomMax 7 the target is 3, 4, 5 or 6.
                            randomValue = UnityEngine.Random.Range(trig.count, trig.RandomMax);
                            SaveGameManager.Data.PersonaRandoms.Add(key, randomValue);
                        }
                        trig.count = randomValue;
                        // Switching to EquelOrHigher stops CheckVsCount from rolling its own
                        // random target later.
                        trig.countType = AchivementTriggerWithCount.CountComparison.EquelOrHigher;
                    }
                }
            }
        }
    }

    private void ControlRewards()
    {
        //检查Achivement 设置中是否有错误
        TraitManager.Upgrade[] allPersonas = SingletonWithFullInspector<TraitManager>.Instance.Personas;
        foreach (var ach in Achivements)
        {
            foreach (var rew in ach.Rewards)
            {
                if (!allPersonas.Any(x => x.Name == rew.Name))
                {
                    print("Missing persona " + rew.Name);
                }
            }
        }
        TraitManager.Upgrade[] monsterPersonas = SingletonWithFullInspector<TraitManager>.Instance.MonsterTraits;
        foreach (var ch in SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList)
        {
            if (ch.StartingPersonas == null)
                continue;

            foreach (var per in ch.StartingPersonas)
            {
                if (!monsterPersonas.Any(x => x.Name == per))
                {
                    print("Missing persona " + per + " for " + ch.charClassNew.ToStringFast());
                }
            }
        }
    }

    #region Save-Access 用户使用的一些方法，实现数据储存，并且累积数据

    /// <summary>
    /// Counts collected resources for both global totals, the score and each living hero, then
    /// pushes platform stats for runes (with the global rune total) and dust.
    /// </summary>
    public void AddResourceCollected(ResourceTypes type, int count)
    {
        // Resources restored while a save is loading must not be counted again as new collection.
        if (SaveGameManager.IsLoading)
            return;
        SaveLocalAndGlobal(type.ToString(), count, true);

        if (type == ResourceTypes.Rune)
        {
            Singleton<SteamAchievementsHandle>.Instance.RuneCollect(GetGlobalScore("Rune"));
        }
        else if (type == ResourceTypes.Dust)
        {
            Singleton<SteamAchievementsHandle>.Instance.DustBanker();
        }

    }

    /// <summary>
    /// Spending goes under an "S" prefix (e.g. "SRune") so it never mixes with collection counters
    /// or the score; ResourceSpend reads the same key.
    /// </summary>
    public void AddResourceSpend(ResourceTypes type, int count)
    {
        SaveLocalAndGlobal(("S"+type.ToString()), count, false);
    }

    /// <summary>
    /// Handles any character's death. Enemy deaths add global, score and killer-credited counters;
    /// a party member's death credits the surviving hero and records the killer race for both
    /// heroes.
    /// </summary>
    public void AddGuyKilled(CharMainHandle chr)
    {
        if (chr.SaveData.CharSide == CharacterSide.Enemy)
        {
            Race race = chr.Stats.race;
            SaveGlobalOnly(RaceKill + race.ToStringFast(), 1, true);
            // Every enemy kill adds to race and total kill scores, but a class kill only feeds the
            // score for Jarl, King and Everking, which are the class counters GetScore reads.
            var isCap = (chr.Stats.charClassNew == AnimatedClassType.VikingJarl ||
                        chr.Stats.charClassNew == AnimatedClassType.VikingKing ||
                        chr.Stats.charClassNew == AnimatedClassType.Everking);
            SaveGlobalOnly(CharKill + chr.Stats.charClassNew.ToStringFast(), 1, isCap);
            SaveGlobalOnly(UnitKill, 1, true);
            SaveGlobalOnly("Kill_" + (chr.Stats.isMale ? "Male" : "Female"), 1, false);

            // Per-hero kill credit goes to whoever owns the current turn, so kills on an enemy's
            // turn (e.g. from damage over time) only reach the global counters.
            if (CurrentCharIsPlayer())
            {
                CharMainHandle ch = TurnManager.CurrentPlayer;
                // Half HP uses integer division: with MaxHealth 15 the limit is 7, so a hero at 7
                // or less counts; full health and half health are exclusive.
                if (ch.CurrentHealth == ch.MaxHealth)
                {
                    SaveForPlayer("KillFullHP", ch);
                }
                else if (ch.CurrentHealth <= ch.MaxHealth / 2)
                {
                    SaveForPlayer("KillHalfHP", ch);
                }
                SaveForPlayer(RaceKill + chr.Stats.race.ToStringFast(), ch);
                SaveForPlayer(CharKill + chr.Stats.charClassNew.ToStringFast(), ch);
                SaveForPlayer(UnitKill, ch);
                SaveForPlayer("Kill_" + (chr.Stats.isMale ? "Male" : "Female"), ch);


                // Only one of these stat calls runs per kill, and race is tested before class, so
                // a matching race stops the class branches from being reached.
                if (chr.Stats.race == Race.Everguard)
                {
                    Singleton<SteamAchievementsHandle>.Instance.everguardkillerstat(GetGlobalScore("RaceKillEverguard"));
                }
                else if (chr.Stats.race == Race.Undead)
                {
                    Singleton<SteamAchievementsHandle>.Instance.undeadkillerstat(GetGlobalScore("RaceKillUndead"));
                }
                else if (chr.Stats.race == Race.Troll)
                {
                    Singleton<SteamAchievementsHandle>.Instance.TrollSlain();
                }
                else if (chr.Stats.charClassNew == AnimatedClassType.VikingJarl)
                {
                    Singleton<SteamAchievementsHandle>.Instance.jarlkillerstat(GetGlobalScore("ChrKillVikingJarl"));
                }
                else if (chr.Stats.charClassNew == AnimatedClassType.VikingKing)
                {
                    Singleton<SteamAchievementsHandle>.Instance.vornkingkiller(GetGlobalScore("ChrKillVikingKing"));
                }
                else if(chr.Stats.charClassNew == AnimatedClassType.Everking)
                {
                    Singleton<SteamAchievementsHandle>.Instance.KillEverking();
                }

                // Called on every player-credited enemy kill regardless of race or class.
                Singleton<SteamAchievementsHandle>.Instance.KillAllEnemies();
            }
        }
        else
        {
            // A party member died; only the two heroes are handled, since the surviving partner is
            // picked as whichever of Player1 and Player2 is not the dead one.
            if (CharIsPlayer(chr))
            {
                CharMainHandle ch;
                if (chr == PartyManager.Instance.Player1)
                {
                    ch = PartyManager.Instance.Player2;
                }
                else
                {
                    ch = PartyManager.Instance.Player1;
                }
                SaveForPlayer("OtherPlayerDied", ch);

                // By default the killer is whoever holds the current turn.
                string killerRace = TurnManager.CurrentPlayer.Stats.race.ToStringFast();

                // If the hero died on its own turn, the first damage-over-time, Tormented or
                // BonePore condition on it decides the killer race from that condition's caster;
                // with none, the hero's own race is kept.
                if (TurnManager.CurrentPlayer == chr)
                {
                    var cond = chr.ActiveConditons.FirstOrDefault(
                        x => ConditionManager.IsDotCondition(x.ConditionApplied.Type) ||
                        x.ConditionApplied.Type == ConditionType.Tormented ||
                        x.ConditionApplied.Type == ConditionType.BonePore);
                    if (cond != null)
                    {
                        killerRace = cond.Caster.Stats.race.ToStringFast();
                    }
                }

                // The survivor and the dead hero get separate counters, read by
                // OtherPlayerDiedByRace and KilledByRace respectively.
                SaveForPlayer("OtherPlayerDiedBy_" + killerRace, ch);
                SaveForPlayer("KilledByRace_" + killerRace, chr);
            }
        }
    }

    /// <summary>
    /// When a hero is acting, counts conditions it casts (buff/debuff and by type); otherwise, if
    /// the target is a party member, counts conditions received under a "Tk_" prefix. A hero
    /// buffing an ally only takes the caster branch.
    /// </summary>
    public void CastCondition(Condition cond, CharMainHandle target)
    {
        if (CurrentCharIsPlayer())
        {
            CharMainHandle ch = TurnManager.CurrentPlayer;
            SaveForPlayer(cond.IsBuff ? "Buff" : "Debuff", ch);
            SaveForPlayer(cond.Type.ToString(), ch);
        }
        else if(CharIsPlayer(target))
        {
            SaveForPlayer("Tk_" + (cond.IsBuff ? "Buff" : "Debuff"), target);
            SaveForPlayer("Tk_" + cond.Type.ToString(), target);
        }
    }

    /// <summary>
    /// hitState 0 counts a miss and any other value a hit; values above 2 also count a crit, so 3
    /// records both Hit and Crit. The same rules apply with "Tk_" keys when an enemy attacks a
    /// party member.
    /// </summary>
    public void AddHitState(CharMainHandle currentTarget, int hitState)
    {
        if (CurrentCharIsPlayer())
        {
            if (hitState == 0)
            {
                SaveForPlayer("Miss", TurnManager.CurrentPlayer);
            }
            else
            {
                SaveForPlayer("Hit", TurnManager.CurrentPlayer);
            }

            if (hitState > 2)
            {
                SaveForPlayer("Crit", TurnManager.CurrentPlayer);
                // Landing a crit while both Blind and Chilled unlocks a platform achievement
                // directly, without any configured trigger.
                if (TurnManager.CurrentPlayer.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Blind))
                {
                    if (TurnManager.CurrentPlayer.ActiveConditons.Any(x => x.ConditionApplied.Type == ConditionType.Chilled))
                    {
                        Singleton<SteamAchievementsHandle>.Instance.SendAchivementUnlock("hardtimecritical");
                    }
                }
            }
        }
        else if(CharIsPlayer(currentTarget))
        {
            if (hitState == 0)
            {
                SaveForPlayer("Tk_Miss", currentTarget);
            }
            else
            {
                SaveForPlayer("Tk_Hit", currentTarget);
            }

            if (hitState > 2)
            {
                SaveForPlayer("Tk_Crit", currentTarget);
            }
        }
    }

    /// <summary>
    /// The key comes from the current turn phase, not from the power itself; the power only has to
    /// be non-null.
    /// </summary>
    public void PowerUsed(Power skill)//用到技术
    {
        if (CurrentCharIsPlayer() && skill != null)
        {
            SaveForPlayer("sk_" + TurnManager.CurrentPhase.ToStringFast(), TurnManager.CurrentPlayer);
        }
    }

    /// <summary>
    /// No acting-side test here; SaveForPlayer drops the count if the current turn owner is not on
    /// the player side. The key is the type's full name, matching EffectUsed.
    /// </summary>
    public void EffectUsedCount(Type EffectType)
    {
        SaveForPlayer(EffectType.ToString(), TurnManager.CurrentPlayer);
    }

    /// <summary>
    /// Adds the hexes moved in one step to the hero's "Move" counter and to the score counter
    /// "TotalMove".
    /// </summary>
    public void MoveHexCount(int moveCount)
    {
        if (CurrentCharIsPlayer())
        {
            SaveForPlayer("Move", TurnManager.CurrentPlayer, moveCount);
            SaveForScore("TotalMove", moveCount);
        }
    }

    /// <summary>
    /// Heal totals are global only and are not tied to a hero or the score.
    /// </summary>
    public void CountHealForUnlock(int heal)
    {
        SaveGlobalOnly("TotalHeal", heal);
    }

    /// <summary>
    /// Push and pull counts are credited to the moved character; SaveForPlayer ignores it unless it
    /// is a party member on the player side.
    /// </summary>
    public void CharPushed(CharMainHandle chr)
    {
        SaveForPlayer("CharPushed", chr);
    }

    public void CharPulled(CharMainHandle chr)
    {
        SaveForPlayer("CharPulled", chr);
    }

    /// <summary>
    /// Membership in AllParty; dead members are only found in AllPartyWithDead, which SaveForPlayer
    /// uses.
    /// </summary>
    private bool CharIsPlayer(CharMainHandle chr)
    {
        return PartyManager.AllParty.Contains(chr);
    }

    private bool CurrentCharIsPlayer()
    {
        return CharIsPlayer(TurnManager.CurrentPlayer);
    }

    /// <summary>
    /// Counts the island and its current flora type (key "I" + flora), both for the score and per
    /// living hero; FloraVisited reads the same "I" keys.
    /// </summary>
    public void AddIslandVisited()
    {
        SaveLocalAndGlobal(IslandVisitedConst, 1, true);
        SaveLocalAndGlobal(("I" + SingletonWithFullInspector<BackgroundManager>.Instance.CurrentFlora.ToStringFast()), 1, true);
    }

    public void AddShipVisited()
    {
        SaveLocalAndGlobal(("IShipBoarding"), 1, true);
    }

    /// <summary>
    /// Records a won battle, updates the platform stat with the global total, then grades each
    /// hero: a dead hero gives its partner a "Finish1Prs" count, while a living hero gets
    /// health-band counters.
    /// </summary>
    public void BattleWonCount()
    {
        SaveLocalAndGlobal("BattleWon", 1, false);//进入Local和Global
        Singleton<SteamAchievementsHandle>.Instance.battlewinnerstat(GetGlobalScore("BattleWon"));
        if (PartyManager.Instance.Player1IsDead)
        {
            SaveForPlayer("Finish1Prs", PartyManager.Instance.Player2);
        }
        else
        {
            FinishBattleHandle(PartyManager.Instance.Player1);
        }
        if (PartyManager.Instance.Player2IsDead)
        {
            SaveForPlayer("Finish1Prs", PartyManager.Instance.Player1);
        }
        else
        {
            FinishBattleHandle(PartyManager.Instance.Player2);
        }
    }

    /// <summary>
    /// Empties the per-battle counters that Battle-type triggers and GetKillCount read.
    /// </summary>
    public void ClearBattleAchivements()
    {
        SaveGameManager.Data.BattleAchivements.Clear();
    }

    /// <summary>
    /// Health bands overlap: 40/50 HP (0.8) counts "&gt;75" and "&gt;50"; 10/50 (0.2) counts
    /// "&lt;50" and "&lt;25"; exactly 0.5 counts "&lt;50". Ending on exactly 1 HP also counts
    /// "1HP".
    /// </summary>
    private void FinishBattleHandle(CharMainHandle chr)
    {
        var hpRatio = (float)chr.CurrentHealth / (float)chr.MaxHealth;
        if (hpRatio > 0.75f)
        {
            SaveForPlayer(">75", chr);
        }
        if (hpRatio > 0.5f)
        {
            SaveForPlayer(">50", chr);
        }
        else
        {
            SaveForPlayer("<50", chr);
        }
        if (hpRatio < 0.25f)
        {
            SaveForPlayer("<25", chr);
        }
        if (chr.CurrentHealth == 1)
        {
            SaveForPlayer("1HP", chr);
        }
    }

    /// <summary>
    /// These event counters go to global and living-hero scopes but not to the score, since
    /// saveForScore keeps its false default.
    /// </summary>
    public void CompanionLostCount()
    {
        SaveLocalAndGlobal("CompanionLost");
    }

    public void HeroResurectedCount()
    {
        SaveLocalAndGlobal("HeroResurected");
    }

    public void HeroProtectedCount()
    {
        SaveLocalAndGlobal("HeroProtected");
    }

    /// <summary>
    /// Reputation is stored per race with the amount changed, gains and losses under separate key
    /// prefixes.
    /// </summary>
    public void RepGainedCount(Race RepRace,int amonth)
    {
        SaveLocalAndGlobal("Rep_" + RepRace.ToStringFast(), amonth);
    }

    public void RepLostCount(Race RepRace, int amonth)
    {
        SaveLocalAndGlobal("RepLost_" + RepRace.ToStringFast(), amonth);
    }

    /// <summary>
    /// Counts the hire under the companion's class string and notifies the platform handler on
    /// every hire.
    /// </summary>
    public void HireCompanionCount(CharMainHandle companion)
    {
        SaveLocalAndGlobal("comp_" + companion.Stats.ClassAsString);
        Singleton<SteamAchievementsHandle>.Instance.HireCompanion();
    }

    public void ShipEncounteredCount(ShipPrefType type)
    {
        SaveLocalAndGlobal("Ship_" + type.ToString());
    }

    /// <summary>
    /// The final score is stored globally only, so ScoreTotal needs the User count type; on a win
    /// the two heroes' classes are recorded for FinishWithChar and FinishWithEveryClass.
    /// </summary>
    public void GameEnd(bool Won, int score)
    {
        SaveGlobalOnly("Score", score);
        if (Won)
        {
            SaveGlobalOnly("WinChar_" + PartyManager.Instance.Player1.Stats.charClassNew.ToStringFast());
            SaveGlobalOnly("WinChar_" + PartyManager.Instance.Player2.Stats.charClassNew.ToStringFast());

            Singleton<SteamAchievementsHandle>.Instance.BeatTheGame(false);
        }
    }

    /// <summary>
    /// Quest-taking replayed during loading is ignored, as with resource collection.
    /// </summary>
    public void TakeQuestCount()
    {
        if (SaveGameManager.IsLoading)
            return;

        SaveLocalAndGlobal("TakeQuest");
        Singleton<SteamAchievementsHandle>.Instance.questadventurerstat(GetGlobalScore("TakeQuest"));
    }

    public void AchivePersonaCount()
    {

    }

    #endregion

    #region Save Methods

    /// <summary>
    /// Writes the global counter, the unprefixed score counter when asked, and the counter of each
    /// hero still alive. Only Player1 and Player2 are credited here, never companions in later
    /// slots.
    /// </summary>
    private void SaveLocalAndGlobal(string key, int count = 1, bool saveForScore = false)
    {
        SaveGlobalOnly(key, count);
        if (saveForScore)
        {
            SaveForScore(key, count);
        }
        if (!PartyManager.Instance.Player1IsDead)
        {
            SaveForPlayer(key, PartyManager.Instance.Player1, count);
        }
        if (!PartyManager.Instance.Player2IsDead)
        {
            SaveForPlayer(key, PartyManager.Instance.Player2, count);
        }
    }
    /// <summary>
    /// Raising AchivementGlobalChanged makes the next CheckAchievements run the global pass.
    /// </summary>
    private void SaveGlobalOnly(string key, int count = 1, bool saveForScore = false)
    {
        SaveGameManager.SetEncounterVariable(AchivementKey + Global + key, true, count);
        SaveGameManager.Data.AchivementGlobalChanged = true;
        if (saveForScore)
        {
            SaveForScore(key, count);
        }
    }
    /// <summary>
    /// Score counters use the Local prefix without a slot index, e.g. "Ac|LclRune", which
    /// GetLocalScore reads directly in GetScore.
    /// </summary>
    private void SaveForScore(string key, int count = 1)
    {
        SaveGameManager.SetEncounterVariable(AchivementKey + Local + key, false, count);
    }
    /// <summary>
    /// Example: a hit by the hero in slot 1 writes "Ac|Lcl1Hit", marks slot 1 dirty and, during a
    /// battle, adds to BattleAchivements["1Hit"].
    /// </summary>
    private void SaveForPlayer(string key, CharMainHandle chr, int count = 1)
    {
        // In quick battles nothing is tracked per character, and non-player-side characters are
        // never credited.
        if (SingletonWithFullInspector<GameSettings>.Instance.QuickBattle || chr.SaveData.CharSide != CharacterSide.Player)
            return;

        //Find the Index of character
        var ind = PartyManager.AllPartyWithDead.IndexOf(chr);
        if (ind < 0)
            return;

        var chrIndStr = ind.ToString();
        // The slot index also indexes AchivementCharChanged, which CheckAchievements reads for
        // slots 0 to 3.
        SaveGameManager.Data.AchivementCharChanged[ind] = true;
        key = chrIndStr + key;
        SaveGameManager.SetEncounterVariable(AchivementKey + Local + key, false, count);

        // Battle counters are kept only while the UI is in battle state, so per-battle triggers
        // see counts from the current fight.
        if (UIManager.CurrentState == UIManager.GameState.Battle)
        {
            SaveGameManager.Data.BattleAchivements[key] = SaveGameManager.Data.BattleAchivements.GetOrDefault(key) + count;
        }
    }
    #endregion

    /// <summary>
    /// Shared by every trigger: holds the last value any getScoreByType call read.
    /// </summary>
    private static int LastCheckedNumber = 0;
    #region Score

    /// <summary>
    /// Reads a counter under the Local prefix; callers add the slot index themselves for
    /// per-character values.
    /// </summary>
    public static int GetLocalScore(string key)
    {
        return SaveGameManager.GetVariableCount(AchivementKey + Local + key);
    }

    public static int GetGlobalScore(string key)
    {
        return SaveGameManager.GetVariableCount(AchivementKey + Global + key);
    }

    /// <summary>
    /// Sums the score counters times their point values, adds reputation bonuses and scales by
    /// difficulty. Example: 10 Frag (20), 3 Rune (30) and 2 islands (20) give 70.
    /// </summary>
    public int GetScore()//UI Final Result界面
    {
        int score = 0;
        score += GetLocalScore("Frag") * PointPerFrag;
        score += GetLocalScore("Dust") * PointPerDust;
        score += GetLocalScore("Rune") * PointPerRune;
        score += GetLocalScore("Food") * PointPerFood;
        score += GetLocalScore("RaceKillVorn") * PointPerVornUnit;
        score += GetLocalScore("ChrKillVikingJarl") * PointPerJarl;
        score += GetLocalScore("ChrKillVikingKing") * PointPerKing;
        score += GetLocalScore("ChrKillEverking") * PointForEverking;
        score += GetLocalScore(IslandVisitedConst) * PointPerIsland;
        score += GetLocalScore(UnitKill) * PointPerUnityKill;

        // Each race's alliance value earns tiers: 2.5 reaches the first two (20 + 40 = 60), 3 or
        // more earns all three (120).
        Dictionary<Race, float> daAllience = SingletonWithFullInspector<PartyManager>.Instance.AllienceChart;
        foreach (var entry in daAllience)
        {
            if (entry.Value >= 1)
                score += PointPerRepLow;
            if (entry.Value >= 2)
                score += PointPerRepMed;
            if (entry.Value >= 3)
                score += PointPerRepHigh;
        }


        // Difficulty 0 halves with integer division (131 becomes 65), 2 doubles, and any other
        // value leaves the score unchanged.
        switch (SaveGameManager.GetDifficulty())
        {
            case 0:
                score /= 2;
                break;
            case 2:
                score *= 2;
                break;
        }
        return score;
    }

    #endregion

    #region Achievement Checker
    /// <summary>
    /// Runs only the passes whose dirty flags are set, then clears them: the global pass, each hero
    /// slot, and one pass over every later slot if slot 2 or 3 changed.
    /// </summary>
    public void CheckAchievements()
    {
        if (SaveGameManager.Data.AchivementGlobalChanged)
        {
            CheckAndGiveAchivements();
            SaveGameManager.Data.AchivementGlobalChanged = false;
        }

        List<CharMainHandle> AllChars = PartyManager.AllPartyWithDead;

        // A dead hero's flag stays set, so its check runs on a later call once it is alive again.
        if (SaveGameManager.Data.AchivementCharChanged[0] && !SingletonWithFullInspector<PartyManager>.Instance.Player1IsDead)
        {
            CheckAndGiveAchivements(SingletonWithFullInspector<PartyManager>.Instance.Player1);
            SaveGameManager.Data.AchivementCharChanged[0] = false;
        }
        if (SaveGameManager.Data.AchivementCharChanged[1] && !SingletonWithFullInspector<PartyManager>.Instance.Player2IsDead)
        {
            CheckAndGiveAchivements(SingletonWithFullInspector<PartyManager>.Instance.Player2);
            SaveGameManager.Data.AchivementCharChanged[1] = false;
        }

        // Any change in slot 2 or 3 rechecks every character from index 2 to the end of the list.
        if (SaveGameManager.Data.AchivementCharChanged[2] || SaveGameManager.Data.AchivementCharChanged[3])
        {
            for (var i = 2; i < AllChars.Count; ++i)
            {
                CheckAndGiveAchivements(AllChars[i]);
            }
            SaveGameManager.Data.AchivementCharChanged[2] = false;
            SaveGameManager.Data.AchivementCharChanged[3] = false;
        }
    }
    #region Clear Personas（包括检查清楚Persona）

    /// <summary>
    /// Marks every scope dirty so the next CheckAchievements call re-evaluates everything.
    /// </summary>
    public void ForceCheckAchivements()
    {
        SaveGameManager.Data.AchivementGlobalChanged = true;
        for (int i = 0; i < SaveGameManager.Data.AchivementCharChanged.Length; ++i)
        {
            SaveGameManager.Data.AchivementCharChanged[i] = true;
        }
    }

    /// <summary>
    /// Grants each achievement not yet given to this character (or globally, when null) whose
    /// triggers all pass. An achievement with no triggers passes at once, because All on an empty
    /// array is true.
    /// </summary>
    private void CheckAndGiveAchivements(CharMainHandle chrToCheck = null)//每次的Achievement检查
    {
        if (Achivements == null)
            return;
        List<string> achPerChar = null;
        // Slot 4 of PersonaUsedPerChar holds the ids granted by the global pass.
        int chrIndex = 4;
        if (chrToCheck != null)
        {
            chrIndex = PartyManager.AllPartyWithDead.IndexOf(chrToCheck);
        }
        achPerChar = SaveGameManager.Data.PersonaUsedPerChar[chrIndex];

        foreach (var ach in Achivements)//Achievement的数组都枚举一遍
        {
            var achiKey = ach.GetUniqueId();//得到Achievement的Key
            // Two skip rules: the id is already in this slot's list, or an encounter variable
            // named after the id exists.
            if (achPerChar != null && achPerChar.Contains(achiKey))//该人物已经获得过这个Achievement
            {
                continue;
            }
            if (SaveGameManager.HasEncounterVariable(achiKey))
            {
                continue;
            }

            // Triggers read the scope chosen by their own CountType, and chrToCheck is null in the
            // global pass.
            if (ach.Triggers.All(x => x.CheckTrigger(chrToCheck)) )//所有Trigger都为True。
            {
                AchivementReward persona = null;
                if (persona == null)
                {
                    // With unlock help on, a reward that satisfies some encounter's persona
                    // requirement is preferred; otherwise a random reward is picked.
                    if (SaveGameManager.UseAnyUnlockHelp())
                    {
                        persona = GetUnlockHelpingPersona(ach.Rewards, EncounterDatabase.UnlockData.SelectMany(enc => enc.Value));
                    }
                }

                if (persona == null)
                {
                    persona = ach.Rewards.RandomItem();
                }

                persona.GiveReward(chrToCheck);//得到Achievement
                if (achPerChar == null)
                {
                    // The list is created lazily and stored back, so later grants in the same pass
                    // append to it.
                    achPerChar = SaveGameManager.Data.PersonaUsedPerChar[chrIndex] = new List<string>(1);
                }
                SaveGameManager.Data.PersonaUsedPerChar[chrIndex].Add(achiKey);
            }
        }
    }

    /// <summary>
    /// Forgets everything tracked for a character: its granted ids and every local counter whose
    /// name starts with its slot prefix (slot 1 removes all "Ac|Lcl1..." names), then saves the
    /// encounter dictionary.
    /// </summary>
    public static void ClearAchviementGain(CharMainHandle chr)
    {
        var chrKey = PartyManager.AllPartyWithDead.IndexOf(chr);
        SaveGameManager.Data.PersonaUsedPerChar[chrKey] = null;
        var key = AchivementKey + Local + chrKey;
        var keys = SaveGameManager.EncounterVariables.Keys.Where(x => x.StartsWith(key)).ToArray();
        foreach (var k in keys)
        {
            SaveGameManager.EncounterVariables.Remove(k);
        }
        SaveGameManager.SaveEncounterLocalDict();
    }

    /// <summary>
    /// Walks encounters in order and returns the first reward named by a "persona_" requirement of
    /// an encounter that is still reachable; returns null when none fits.
    /// </summary>
    private AchivementReward GetUnlockHelpingPersona(AchivementReward[] list, IEnumerable<Encounter_Holder> encounters)
    {
        foreach (var enc in encounters)
        {
            // "no_has_" is seven characters, so Substring(7) leaves the variable name; if any such
            // variable is set, that encounter is skipped.
            var noRequirement = enc.Requirements.Where(x => x.StartsWith("no_has_")).Select(x => x.Substring(7));
            if (noRequirement.Any(x => SaveGameManager.HasEncounterVariable(x)))
                continue;

            var persona = list.FirstOrDefault(x => enc.Requirements.Any(r => r == "persona_" + x.Name));
            if (persona != null)
                return persona;
        }

        return null;
    }

    /// <summary>
    /// Reads the battle-only kill counter for this character's slot, so it is zero outside a battle
    /// or after ClearBattleAchivements.
    /// </summary>
    public static int GetKillCount(CharMainHandle chr)
    {
        var charIndex = PartyManager.AllPartyWithDead.IndexOf(chr).ToString();
        var key = charIndex + UnitKill;
        return SaveGameManager.Data.BattleAchivements.GetOrDefault(key, 0);
    }

    #endregion
    #endregion

    #region Achievement Classes

    /// <summary>
    /// Chooses a trigger's counter scope: Campaign reads the character's local counter, Battle
    /// reads the per-battle dictionary, User reads the global counter.
    /// </summary>
    public enum AchievementTime
    {
        Campaign = 0,//任务
        Battle=1,//战斗
        User=2//用户
    }
    /// <summary>
    /// Base for all triggers; the default accepts any character.
    /// </summary>
    public abstract class AchivementTriggerBase
    {
        public AchievementTime CountType;//任务类型

        public virtual bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return true;
        }
        /// <summary>
        /// User returns the global value with no slot prefix; otherwise the slot index is
        /// prepended, e.g. Campaign "Hit" for slot 0 reads local "0Hit" and Battle reads
        /// BattleAchivements["0Hit"].
        /// </summary>
        protected int getScoreByType(string key, CharMainHandle chr)
        {
            if (CountType == AchievementTime.User)
            {
                LastCheckedNumber = AchievementManager.GetGlobalScore(key);
                return LastCheckedNumber;
            }

            var charIndex = PartyManager.AllPartyWithDead.IndexOf(chr).ToString();
            key = charIndex + key;
            if (CountType == AchievementTime.Campaign)
            {
                LastCheckedNumber = AchievementManager.GetLocalScore(key);
            }
            else
            {
                LastCheckedNumber = SaveGameManager.Data.BattleAchivements.GetOrDefault(key, 0);
            }

            return LastCheckedNumber;
        }
    }




    /// <summary>
    /// Trigger that compares a counter with count using countType; RandomMax is shown in the
    /// inspector only for RandomRange.
    /// </summary>
    public abstract class AchivementTriggerWithCount : AchivementTriggerBase
    {
        public CountComparison countType;
        public int count = 1;//几个数量，最大总量
        [InspectorShowIf("IsRandom")]
        public int RandomMax = 7;
        public bool IsRandom
        {
            get { return countType == CountComparison.RandomRange; }
        }
        /// <summary>
        /// RandomRange is resolved on first use here if Start has not already done it, and the
        /// trigger then stays EquelOrHigher. Lower passes below count, Equel on an exact match.
        /// </summary>
        protected bool CheckVsCount(int current)//当前的比较，基数为最大总量
        {
            //当前状态为随机分配

            if (countType == CountComparison.RandomRange)
            {
                countType = CountComparison.EquelOrHigher;
                count = UnityEngine.Random.Range(count, RandomMax);
            }
            if (countType == CountComparison.EquelOrHigher)
                return current >= count;
            if (countType == CountComparison.Lower)
                return current < count;
            return current == count;
        }
        public enum CountComparison
        {
            EquelOrHigher,
            Lower,
            Equel,
            RandomRange,
            
        }
    }


    /// <summary>
    /// Each counting trigger rebuilds the exact key that its counting method writes (here the
    /// resource name) and compares it through CheckVsCount.
    /// </summary>
    public class ResourceCollect : AchivementTriggerWithCount
    {
        public ResourceTypes Type;
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return CheckVsCount(getScoreByType(Type.ToString(), chrToCheck));//最大总数的持有量情况，例如Food
        }
    }
    public class ResourceSpend : AchivementTriggerWithCount
    {
        public ResourceTypes Type;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return CheckVsCount(getScoreByType("S" + Type.ToString(), chrToCheck));
        }
    }
    /// <summary>
    /// Matches the CharKill + class keys written in AddGuyKilled.
    /// </summary>
    public class KillClass : AchivementTriggerWithCount
    {
        public AnimatedClassType Type;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return CheckVsCount(getScoreByType(CharKill + Type.ToStringFast(), chrToCheck));
        }
    }
    /// <summary>
    /// Matches the RaceKill + race keys; kills are credited per hero only to the current turn
    /// owner.
    /// </summary>
    public class KillRace : AchivementTriggerWithCount
    {
        public Race Type;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = RaceKill + Type.ToStringFast();
            return CheckVsCount(getScoreByType(key , chrToCheck));
        }
    }
    public class KillTotal : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return CheckVsCount(getScoreByType(UnitKill, chrToCheck));
        }
    }
    public class GenderKill : AchivementTriggerWithCount
    {
        public bool Male;
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Kill_" + (Male ? "Male" : "Female");
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class IslandVisited : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = IslandVisitedConst;
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    /// <summary>
    /// Same "I" + flora keys that AddIslandVisited writes.
    /// </summary>
    public class FloraVisited : AchivementTriggerWithCount
    {
        public FloraTypes Type;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "I" + Type.ToString();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class BattleWon : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "BattleWon";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class CompanionLost : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "CompanionLost";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class HeroResurected : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "HeroResurected";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class HeroProtected : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "HeroProtected";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class RepGained : AchivementTriggerWithCount
    {
        private Race RepRace=Race.Elf;
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Rep_" + RepRace.ToStringFast();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class RepLost : AchivementTriggerWithCount
    {
        private Race RepRace = Race.Elf;
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "RepLost_" + RepRace.ToStringFast();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class HireCompanion : AchivementTriggerWithCount
    {
        private AnimatedClassType CompanionType = AnimatedClassType.Alchemist;
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "comp_" + CompanionType.ToStringFast();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class ShipEncountered : AchivementTriggerWithCount
    {
        private ShipPrefType type = ShipPrefType.Elf;
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Ship_" + type.ToString();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class TakeQuest : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "TakeQuest";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    /// <summary>
    /// "Score" is written only by GameEnd into the global scope.
    /// </summary>
    public class ScoreTotal : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Score";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class FinishWithChar : AchivementTriggerWithCount
    {
        private AnimatedClassType MainClass;
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "WinChar_" + MainClass.ToStringFast();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    /// <summary>
    /// Passes when the encounter variable "Unlock_" + UnlockKey exists; CountType is ignored.
    /// </summary>
    public class HasUnlock : AchivementTriggerBase
    {
        public string UnlockKey;
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return SaveGameManager.HasEncounterVariable("Unlock_" + UnlockKey);
        }
    }
    /// <summary>
    /// Passes once every main class has a nonzero global win counter; CountType and the character
    /// are ignored.
    /// </summary>
    public class FinishWithEveryClass : AchivementTriggerBase
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return
                SingletonWithFullInspector<MainClassHolder>.Instance.MainClassList.All(
                    x => AchievementManager.GetGlobalScore("WinChar_" + x.charClassNew.ToStringFast()) != 0);
        }
    }
    /// <summary>
    /// Requires a nonzero global hire counter for every companion class in EnemyClassList.
    /// </summary>
    public class HireAllCompanions : AchivementTriggerBase
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList.Where(x => x.isCompanion)
                .All(x => AchievementManager.GetGlobalScore("comp_" + x.charClassNew.ToStringFast()) != 0);
        }
    }
    /// <summary>
    /// Requires a global kill of every non-companion class; "ChrKill" is the same text as CharKill.
    /// </summary>
    public class KillEachEnemyClass : AchivementTriggerBase
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList.Where(x => !x.isCompanion)
                .All(x => AchievementManager.GetGlobalScore("ChrKill" + x.charClassNew.ToStringFast()) != 0);
        }
    }
    public class UnlockEverything : AchivementTriggerBase
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return false;
        }
    }
    public class AchieveEveryPersona : AchivementTriggerBase
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            return false;
        }
    }
    /// <summary>
    /// Both HP-state kill counters are written only per hero by AddGuyKilled, so a User count type
    /// never sees them.
    /// </summary>
    public class KillWithFullHP : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "KillFullHP";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class KillWithHalfHP : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "KillHalfHP";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class KilledByRace : AchivementTriggerWithCount
    {
        public Race KillerRace;
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "KilledByRace_" + KillerRace.ToStringFast();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class OtherPlayerDied : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "OtherPlayerDied";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class OtherPlayerDiedByRace : AchivementTriggerWithCount
    {
        public Race KillerRace;
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "OtherPlayerDiedBy_" + KillerRace.ToStringFast();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    /// <summary>
    /// Cast counters use plain keys, received ones the "Tk_" prefix, as written by CastCondition.
    /// </summary>
    public class ConditionCast : AchivementTriggerWithCount
    {
        public bool IsBuff;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = IsBuff ? "Buff" : "Debuff";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class ConditionReceive : AchivementTriggerWithCount
    {
        public bool IsBuff;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Tk_" + (IsBuff ? "Buff" : "Debuff");
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class ConditionCastByType : AchivementTriggerWithCount
    {
        public ConditionType Type;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = Type.ToString();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class ConditionReceiveByType : AchivementTriggerWithCount
    {
        public ConditionType Type;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Tk_" + Type.ToString();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    /// <summary>
    /// Attack outcome counters from AddHitState; the ToPlayer variants read the "Tk_" keys.
    /// </summary>
    public class AttackMiss : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Miss";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class AttackHit : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Hit";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class AttackCrit : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Crit";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class AttackMissToPlayer : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Tk_Miss";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class AttackHitToPlayer : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Tk_Hit";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class AttackCritToPlayer : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Tk_Crit";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class MoveHex : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Move";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    /// <summary>
    /// End-of-battle counters written by BattleWonCount and FinishBattleHandle, per hero only.
    /// </summary>
    public class EndBattle1Player : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "Finish1Prs";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class EndBattle1HP : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "1HP";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class EndBattle75Higher : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = ">75";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class EndBattle50Higher : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = ">50";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class EndBattle50Lower : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "<50";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class EndBattle25Lower : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "<25";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    /// <summary>
    /// Compares ownership of the named persona with CheckToHavePersona, so false means the
    /// character must not have it. It always fails in the global pass, where chrToCheck is null.
    /// </summary>
    public class PersonaCheck : AchivementTriggerBase
    {
        [InspectorComment("This will ignore Count Type")]
        public string PersonaName;
        public bool CheckToHavePersona = true;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            if (chrToCheck == null)
                return false;
            return chrToCheck.CharacterUpgrades.Any(x => x.Name == PersonaName) == CheckToHavePersona;
        }
    }
    /// <summary>
    /// Fails in the global pass too, so it only works on achievements checked for a character.
    /// </summary>
    public class ClassCheck : AchivementTriggerBase
    {
        public AnimatedClassType ClassToCheck;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            if (chrToCheck == null)
                return false;
            return chrToCheck.Stats.charClassNew == ClassToCheck;
        }
    }
    /// <summary>
    /// Only the runtime type of EffectToCheck builds the key, matching the type name passed to
    /// EffectUsedCount.
    /// </summary>
    public class EffectUsed : AchivementTriggerWithCount
    {
        [InspectorComment(CommentType.Warning, "Only type of the effect will be controlled. Don't change any of the sub options as they will never ever and ever work.")]
        [InspectorMargin(40)]
        public EffectBase EffectToCheck;

        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = EffectToCheck.GetType().ToString();
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class Pulled : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "CharPulled";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }
    public class Pushed : AchivementTriggerWithCount
    {
        public override bool CheckTrigger(CharMainHandle chrToCheck)
        {
            var key = "CharPushed";
            return CheckVsCount(getScoreByType(key, chrToCheck));
        }
    }


    /// <summary>
    /// Name must match a persona in TraitManager for GivePersona, and the achievement id is formed
    /// from these names.
    /// </summary>
    public abstract class AchivementReward
    {
        public string Name;


        public virtual void GiveReward(CharMainHandle chrToCheck)
        {

        }
    }

    public class SteamAchievement : AchivementReward
    {
        public string AchivementID;
        public bool UseProgress;

        public override void GiveReward(CharMainHandle chrToCheck)
        {
            print("Steam奖励授予！！" + Name);
        }
    }

    /// <summary>
    /// Looks the persona up by Name; a missing one logs an error and gives nothing. A null
    /// character, from the global pass, gives it to every member of AllParty.
    /// </summary>
    public class GivePersona : AchivementReward
    {
        public int Duration;

        public override void GiveReward(CharMainHandle chrToCheck)
        {
            var persona = SingletonWithFullInspector<TraitManager>.Instance.Personas.FirstOrDefault(x => x.Name == Name);
            if (persona == null)
            {
                Debug.LogError("Persona " + Name + " was given but it does not exist in TraitManager");
                return;
            }

            if (chrToCheck == null)
            {
                print("Persona given" + Name + " to all chars");
                foreach (var achiver in PartyManager.AllParty)
                {
                    GivePersonaToChar(persona, achiver);
                }
            }
            else
            {
                GivePersonaToChar(persona, chrToCheck);
            }

            // Team data is saved after every grant, including grants to several characters.
            SaveGameManager.SaveTeam();
        }

        /// <summary>
        /// Applies the persona, then reports it to the platform handler, the log and analytics.
        /// </summary>
        private void GivePersonaToChar(TraitManager.Upgrade persona, CharMainHandle chr)
        {
            AchievementManager.GivePersonaToCharacter(persona, chr, Duration);
            Singleton<SteamAchievementsHandle>.Instance.PersonaGained(persona.Name);
            print(Localization.Format("{0} 获得 {1}", chr.name, persona.Name));
            AnalyticsManager.SendEvent("PersonaGained", "Persona", persona.Name);
        }
    }

    /// <summary>
    /// Both arrays default to empty so an inspector-created entry is never null.
    /// </summary>
    public class Achivement
    {
        public AchivementTriggerBase[] Triggers = new AchivementTriggerBase[0];
        public AchivementReward[] Rewards=new AchivementReward[0];

        /// <summary>
        /// The id is the reward names joined without separators, e.g. "Brave" and "Swift" give
        /// "BraveSwift".
        /// </summary>
        public string GetUniqueId()
        {
            return string.Join(string.Empty, Rewards.Select(x => x.Name).ToArray());
        }
    }

    /// <summary>
    /// Adds a persona or adjusts its expiry, queues a reward notice when something changed, and
    /// always saves battle characters. Null persona or character returns before anything happens.
    /// </summary>
    public static void GivePersonaToCharacter(TraitManager.Upgrade persona, CharMainHandle chr, int Duration = 0)
    {
        if (persona == null || chr == null)
            return;
        var PersonaName = persona.Name;
        var hasPersona = chr.CharacterUpgrades.Any(x => x.Name == PersonaName);
        var shouldUpdate = false;
        if (!hasPersona)
        {
            // A clone is added so the character's copy is separate from the TraitManager entry,
            // and max health is recalculated since a persona may change it.
            chr.CharacterUpgrades.Add(persona.GetClone());
            chr.CalculateMaxHealth();
            shouldUpdate = true;
            if (Duration > 0)
            {
                // Expiry is map time plus Duration days: at MapTime 100 with 60-second days,
                // Duration 3 ends at 280.
                chr.SaveData.PersonaEndDates.Add(new Pair<string, float>(PersonaName, MapGenerator.Instance.MapTime + Duration * MapGenerator.Instance.OneDayInSeconds));
            }
        }
        else
        {
            var persEnd = chr.SaveData.PersonaEndDates.FirstOrDefault(x => x.First == PersonaName);
            if (Duration > 0)
            {
                var date = MapGenerator.Instance.MapTime + Duration * MapGenerator.Instance.OneDayInSeconds;
                if (persEnd != null)
                {
                    // An existing expiry only moves later, never earlier.
                    persEnd.Second = Mathf.Max(persEnd.Second, date);
                    shouldUpdate = true;
                }
            }
            else if (persEnd != null)
            {
                // Granting a persona the character already has with no duration removes its end
                // date.
                chr.SaveData.PersonaEndDates.Remove(persEnd);
                shouldUpdate = true;
            }
        }

        // The notice is queued only when the persona was added or its expiry changed.
        if (shouldUpdate)
        {
            EncounterManager.Instance.RewardList.Add(new DialogRewardBox.RewardHolder(DialogRewardBox.DialogRewardType.Unlock, Localization.Format("{0} 获得 {1}", chr.name, persona.Name) + "\n\n" + persona.Tooltip, persona.Icon));
        }

        SaveGameManager.SaveBattleGuys();
    }

    public class PersonaGiver
    {
    }
    #endregion

}
