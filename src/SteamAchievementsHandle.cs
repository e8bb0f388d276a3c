/*
 * Turns game events into Steam achievement unlocks and stat progress, all sent through
 * SteamHandle. Stats always receive running totals, which are kept by the caller, in GlobalPrefs,
 * in run encounter variables or in pPrefs. Start waits two seconds, then, once per global flag,
 * re-derives every unlock-based stat and achievement from saved data. It then records the starting
 * hero pair on every start. Each Unlock tracker reports its own count and then calls
 * UnlockEverything, which checks the same item lists together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;


public class SteamAchievementsHandle : Singleton<SteamAchievementsHandle>
{
    public List<int> InnIslands; //have to set this in inspector

    IEnumerator Start()
    {
        yield return new WaitForSeconds(2f);
        if (!SaveGameManager.GlobalPrefs.HasKey("SteamRewardsGiven2"))
        {
            // The flag is written before the grants, so this block is skipped on any later start
            // that sees it.
            SaveGameManager.GlobalPrefs.SetValue("SteamRewardsGiven2", 1);
            UnlockTrinket();
            UnlockWeapon();
            UnlockMisc();
            UnlockClass();
            UnlockCompanion();
            TrollSlain();
            // initialGive skips the checks that read the current run's party and encounter
            // variables.
            BeatTheGame(initialGive : true);
            KillAllEnemies();
        }
        // Runs on every start, not only inside the one-time block.
        GetStartHeroes();
    }

    public void RuneCollect(int amonth)
    {
        SendProgress("runecollectorstat", amonth);
    }

    public void FoodEaten(int amonth)
    {
        // Food is accumulated here, e.g. 40 stored plus 5 eaten reports 45, and it is saved before
        // the stat is sent.
        int sum = SaveGameManager.GlobalPrefs.GetValue<int>("FoodEaten", 0) + amonth;
        SaveGameManager.GlobalPrefs.SetValue("FoodEaten", sum);
        SaveGameManager.GlobalPrefs.Save();
        SendProgress("foodspenderstat", sum);
    }

    public void DustBanker()
    {
        SendProgress("dustbankerstat", SingletonWithFullInspector<PartyManager>.Instance.Dust);
    }

    public void battlewinnerstat(int amonth)
    {
        SendProgress("battlewinnerstat", amonth);
        // Needs a single party member left, on exactly 1 health.
        if (PartyManager.AllParty.Count == 1 && PartyManager.AllParty[0].CurrentHealth == 1)
        {
            SendAchivementUnlock("lastmanstanding");
        }
    }

    public void everguardkillerstat(int amonth)
    {
        SendProgress("everguardkillerstat", amonth);
    }

    public void undeadkillerstat(int amonth)
    {
        SendProgress("undeadkillerstat", amonth);
    }

    public void jarlkillerstat(int amonth)
    {
        SendProgress("jarlkillerstat", amonth);
    }

    public void vornkingkiller(int amonth)
    {
        SendAchivementUnlock("vornkingkiller");
        SendProgress("vornkingfarmerstat", amonth);
        // The extra achievement needs the current player to have a Hidden condition active at the
        // kill.
        if (TurnManager.CurrentPlayer.ActiveConditons.Any((ConditionCoolDownPair x) => x.ConditionApplied.Type == ConditionType.Hidden))
        {
            SendAchivementUnlock("killvornkingwithhidden");
        }

    }

    public void KillEverking()
    {
        if (PartyManager.AllParty.Count == 1)
        {
            SendAchivementUnlock("lastguytokilleverking");
        }
    }

    public void questadventurerstat(int amonth)
    {
        SendProgress("questadventurerstat", amonth);
    }
    
    public void likedbyallracesstat(Race lastRepRace)
    {
        // Each race counts once: its Exalted_ key marks it, and ExaltedCount rises only the first
        // time, so the stat equals the number of distinct races reached.
        string raceKey = "Exalted_" + lastRepRace.ToStringFast();
        if (!SaveGameManager.GlobalPrefs.HasKey(raceKey))
        {
            SaveGameManager.GlobalPrefs.SetValue("Exalted_" + lastRepRace.ToStringFast(), 1);
            int count = SaveGameManager.GlobalPrefs.GetValue<int>("ExaltedCount", 0) + 1;
            SaveGameManager.GlobalPrefs.SetValue("ExaltedCount", count);
            SendProgress("likedbyallracesstat", count);
        }
    }


    //Trackers

    public void UnlockTrinket()
    {
        //Check characters except default trinket (to ensure character unlocked)
        IEnumerable<AnimatedClassType> class_list = Enumerable.Range(0, 9).Select(x => (AnimatedClassType)x);
        // Flattens the nine class lists, drops each list's first entry, and counts the IDs that
        // have a matching Unlock_ encounter variable.
        int res = class_list.SelectMany(x => SingletonWithFullInspector<TraitManager>.Instance.GetTrinkletListForClass(x).Skip(1)).Select(x => x.ID).Count(x => SaveGameManager.HasEncounterVariable("Unlock_" + x));
        SendProgress("unlockclasstrinketsstat", res);

        //Check non class trinkets
        int res2 = SingletonWithFullInspector<TraitManager>.Instance.NeturalTrinkets.Skip(6).Select(x => x.ID).Count(x => SaveGameManager.HasEncounterVariable("Unlock_" + x));
        // The first six neutral trinkets are left out of this count.
        SendProgress("unlockneutraltrinketsstat", res2);

        // Each tracker ends by re-checking the combined unlock-everything achievement.
        UnlockEverything();
    }

    public void UnlockWeapon()
    {
        //Check characters except default weapon (to ensure character unlocked)
        IEnumerable<AnimatedClassType> class_list = Enumerable.Range(0, 9).Select(x => (AnimatedClassType)x);
        int res = class_list.SelectMany(x => SingletonWithFullInspector<WeaponManager>.Instance.GetWeaponListForClass(x).Skip(1)).Select(x => x.ID).Count(x => SaveGameManager.HasEncounterVariable("Unlock_" + x));
        SendProgress("unlockweaponsstat", res);
        UnlockEverything();
    }

    public void UnlockClass()
    {
        // Subtracts 2 from the unlocked-class count, e.g. 5 classes with an Unlock_ key report 3.
        int res = Enumerable.Range(0, 9).Count(x => SaveGameManager.HasEncounterVariable("Unlock_" + Enum<AnimatedClassType>.ToString((AnimatedClassType)x))) - 2;
        SendProgress("unlockclassesstat", res);
        UnlockEverything();
    }

    public void UnlockMisc()
    {
        IEnumerable<AnimatedClassType> class_list = Enumerable.Range(0, 9).Select(x => (AnimatedClassType)x);
        // The first three misc powers of each class are left out, matching UnlockEverything.
        int res = class_list.SelectMany(x => SingletonWithFullInspector<MainClassHolder>.Instance.MainClassDict[x].MiscPowers.Skip(3)).Select(x => x.ID).Count(x => SaveGameManager.HasEncounterVariable("Unlock_" + x));
        SendProgress("unlockutilitiesstat", res);
        UnlockEverything();
    }

    public void UnlockCompanion()
    {
        IEnumerable<CharacterStatHolder> allCompanions = SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList.Where(x => x.isCompanion);
        // Subtracts 4 from the unlocked-companion count, e.g. 6 unlocked companions report 2.
        int res = allCompanions.Count(x => SaveGameManager.HasEncounterVariable("Unlock_" + x.ClassAsString)) - 4;
        SendProgress("unlockcompanionsstat", res);
        UnlockEverything();
    }

    void UnlockEverything()
    {
        AnimatedClassType[] classes = Enumerable.Range(0, 9).Select(x => (AnimatedClassType)x).ToArray();
        IEnumerable<string> weapons = classes.SelectMany(x => SingletonWithFullInspector<WeaponManager>.Instance.GetWeaponListForClass(x).Skip(1)).Select(x => x.ID); //excluding starting weapons
        IEnumerable<string> pows = classes.SelectMany(x => SingletonWithFullInspector<MainClassHolder>.Instance.MainClassDict[x].MiscPowers.Skip(3)).Select(x => x.ID); //excluding starting powers
        IEnumerable<string> troms = classes.SelectMany(x => SingletonWithFullInspector<TraitManager>.Instance.GetTrinkletListForClass(x).Skip(1)).Select(x => x.ID); //excluding starting trinkets
        IEnumerable<string> neutralTroms = SingletonWithFullInspector<TraitManager>.Instance.NeturalTrinkets.Skip(6).Select(x => x.ID); //excluding always available trinkets        
        IEnumerable<string> companions = SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList.Where(x => x.isCompanion).Select(x => x.ClassAsString);
        // All is true for an empty sequence, so empty lists would grant this; otherwise any single
        // missing Unlock_ key blocks it.
        if ((weapons.Concat(pows).Concat(troms).Concat(neutralTroms).Concat(companions)).All(x => SaveGameManager.HasEncounterVariable("Unlock_" + x)))
        {
            SendAchivementUnlock("unlockeverything");
        }
    }


    public void BeatTheGame(bool initialGive = false)
    {
        // A class counts as beaten when its WinChar_ global score is above zero.
        var beatenClasses = Enumerable.Range(0, 9).Select(x => ((AnimatedClassType)x).ToStringFast()).Count(x => AchievementManager.GetGlobalScore("WinChar_" + x) > 0);
        if (beatenClasses > 0)
        {
            SendAchivementUnlock("beaten");
            SendProgress("beatenallclassesstat", beatenClasses);
            // Looks at the first two entries of the party including the dead, and needs both to
            // have every misc power at upgrade 0 and no active weapon upgrades.
            if (!initialGive && PartyManager.AllPartyWithDead.Take(2).All(x => x.Stats.MiscPowers.All(y => y.currentMiscUpgrade == 0) && x.CurrentWeapon.CurrentActiveUpgrades.Count == 0))
            {
                SendAchivementUnlock("beatennoupgrade");
            }
        }

        // Each of these is granted when the run never set the named encounter variable.
        if (!initialGive)
        {
            if (!SaveGameManager.HasEncounterVariable("UsedMobility"))
            {
                SendAchivementUnlock("nomobilityrun");
            }
            if (!SaveGameManager.HasEncounterVariable("boughtFood"))
            {
                SendAchivementUnlock("beatennofoodbought");
            }
            if (!SaveGameManager.HasEncounterVariable("dustUsed"))
            {
                SendAchivementUnlock("beatennodustused");
            }
        }
    }

    public void TrollSlain()
    {
        // Each troll needs a ChrKill global score above zero.
        string[] AllTrolls = new string[] { "DesertTroll", "ForestTroll", "FireTroll", "IceTroll", "PlagueTroll", "CaveTroll" };
        if (AllTrolls.All(x => AchievementManager.GetGlobalScore("ChrKill" + x) > 0))
        {
            SendAchivementUnlock("6trollslain");
        }
    }

    public void KillAllEnemies()
    {
        // Companions and the two king classes are left out of the kill check.
        if (SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList.Where(x => !x.isCompanion && x.charClassNew != AnimatedClassType.VikingKing && x.charClassNew != AnimatedClassType.Everking).All(x => AchievementManager.GetGlobalScore("ChrKill" + x) > 0))
        {
            SendAchivementUnlock("killedallclasses");
        }

    }

    public void HireCompanion()
    {
        // Three or more of these five classes in the party at once grant the achievement;
        // Resurected runs the same check.
        string[] HammerList = new string[] {"Warlord","Paragon","Kirinborn","Caveman","Outlaw"};
        if (PartyManager.AllParty.Count(x => HammerList.Contains(x.Stats.ClassAsString)) >= 3) {
            SendAchivementUnlock("threehammers");
        }

        // Both Pyromancer and IceMaiden must be among the companions.
        if (SingletonWithFullInspector<PartyManager>.Instance.Companions.Any(x => x.Stats.charClassNew == AnimatedClassType.Pyromancer))
        {
            if (SingletonWithFullInspector<PartyManager>.Instance.Companions.Any(x => x.Stats.charClassNew == AnimatedClassType.IceMaiden))
            {
                SendAchivementUnlock("twoqueens");
            }
        }

        // Called with a value of 1 on each hire; the stored count is then compared against 10.
        SaveGameManager.SetEncounterVariable("_TCompCount", false, 1);
        if (SaveGameManager.GetVariableCount("_TCompCount") >= 10)
        {
            SendAchivementUnlock("lotsofcompanions");
        }
    }

    public void Resurected()
    {
        // Same counter pattern as companion hires, with 7 as the threshold.
        SaveGameManager.SetEncounterVariable("_TResurected", false, 1);
        if (SaveGameManager.GetVariableCount("_TResurected") >= 7) {
            SendAchivementUnlock("lotsofallyresurrected");
        }

        string[] HammerList = new string[] {"Warlord","Paragon","Kirinborn","Caveman","Outlaw"};
        if (PartyManager.AllParty.Count(x => HammerList.Contains(x.Stats.ClassAsString)) >= 3) {
            SendAchivementUnlock("threehammers");
        }
    }

    public void PersonaGained(string key)
    {
        // A missing list starts empty. A key is added and saved only once, so the stat is the
        // number of distinct personas.
        List<string> personas = SaveGameManager.GlobalPrefs.GetValue<List<string>>("GainedPersonas", null) ?? new List<string>();
        if (!personas.Contains(key))
        {
            personas.Add(key);
            SaveGameManager.GlobalPrefs.SetValue("GainedPersonas", personas);
            SaveGameManager.GlobalPrefs.Save();
            SendProgress("everypersonastat", personas.Count);
        }
    }

    void GetStartHeroes()
    {
        // Requires at least two entries, as starters[1] is read below.
        List<int> starters = PartyManager.AllPartyWithDead.Take(2).Select(x => (int)x.Stats.charClassNew).ToList();
        starters.Sort();
        // Sorting first makes the pair order-free: classes 3 and 1 give 13 either way, and class
        // values 0 to 8 keep each code distinct.
        int startRef = starters[0] * 10 + starters[1];
        List<int> StartHeroes = SaveGameManager.GlobalPrefs.GetValue<List<int>>("StartHeroes", null) ?? new List<int>();
        if (!StartHeroes.Contains(startRef))
        {
            StartHeroes.Add(startRef);
            SaveGameManager.GlobalPrefs.SetValue("StartHeroes", StartHeroes);
            SaveGameManager.GlobalPrefs.Save();
            // Nine classes give 9 × 8 / 2 = 36 pairs of different classes.
            if (StartHeroes.Count >= 36)//every Pair of start characters
            {
                SendAchivementUnlock("allherocombinations");
            }
        }
    }

    public void VornShipDestoryed(string name)
    {
        // Only ship names listed in First3Vorns count, and the achievement comes at the third.
        if (SaveGameManager.Data.First3Vorns.Contains(name))
        {
            SaveGameManager.SetEncounterVariable("_first3Vorn", false, 1);
            if (SaveGameManager.GetVariableCount("_first3Vorn") >= 3)
            {
                SendAchivementUnlock("firstvornskilled");
            }
        }
    }

    public void IslandVisited(IslandHandler currentIsland)
    {
        // Reaching a TheLastStand island with no companions grants this at once.
        if (currentIsland.Catagory == EncounterCategory.TheLastStand && SingletonWithFullInspector<PartyManager>.Instance.Companions.Count == 0)
        {
            Singleton<SteamAchievementsHandle>.Instance.SendAchivementUnlock("nocompanioncitadel");
        }

        int i = currentIsland.index;
        // Visited indices are kept in pPrefs, not GlobalPrefs, and each index is stored once.
        List<int> VisitedIslands = SaveGameManager.pPrefs.GetValue<List<int>>("_VisitedIslands", null) ?? new List<int>();
        if (!VisitedIslands.Contains(i))
        {
            VisitedIslands.Add(i);
            SaveGameManager.pPrefs.SetValue("_VisitedIslands", VisitedIslands);
            SaveGameManager.pPrefs.Save();
            // Compared with the map's island count, so that many distinct indices must be seen.
            if (VisitedIslands.Count >= SingletonWithFullInspector<MapGenerator>.Instance.IslandList.Count)
            {
                SendAchivementUnlock("everyislandvisited");
            }
        }
        // Only inns whose index is in InnIslands count; they are tracked in a separate list that
        // reuses the local variable.
        if (currentIsland.Catagory == EncounterCategory.Inn && InnIslands.Contains(currentIsland.index))
        {
            VisitedIslands = SaveGameManager.pPrefs.GetValue<List<int>>("_VisitedInns", null) ?? new List<int>();
            if (!VisitedIslands.Contains(i))
            {
                VisitedIslands.Add(i);
                SaveGameManager.pPrefs.SetValue("_VisitedInns", VisitedIslands);
                SaveGameManager.pPrefs.Save();
                if (VisitedIslands.Count >= InnIslands.Count)
                {
                    SendAchivementUnlock("everyinnvisited");
                }
            }
        }
    }


    //Misc
    public void GiveFromReward(string key)
    {
        // Passes the key straight through, so the reward data names the achievement.
        SendAchivementUnlock(key);
    }    

    void SendProgress(string key, int totalCount)
    {
        // Receives a total, not an increment.
        SteamHandle.ProgressAchivementStat(key, totalCount);
    }
    public void SendAchivementUnlock(string key)
    {
        SteamHandle.UnlockAchievement(key);
    }


}
