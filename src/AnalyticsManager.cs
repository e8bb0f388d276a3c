/*
 * Queues analytics events in a static stack, sends them to Unity Analytics from one coroutine, and
 * starts crash reporting on wake. Every public sender, from single-parameter events to the start,
 * end-of-game and island summaries, ends in the dictionary overload of SendEvent, which only
 * pushes. The SendEventHelper coroutine started in Start pops and sends the queued events. Because
 * the queue is a stack, events waiting together are sent newest first. The stack is static, so
 * events queued before Start runs wait until the coroutine begins.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System;
using AnimationStates;
using UnityEngine.Analytics;
using UnityEngine.CrashLog;

public class AnalyticsManager : Singleton<AnalyticsManager>
{
    /// <summary>
    /// Crash reporting is set up only when SaveGameManager.GameIsNotOk() returns false, tagged with
    /// the linker timestamp and the Steam player name; any exception it throws is logged instead of
    /// stopping the component.
    /// </summary>
    void Awake()
    {
        try
        {
            if (!SaveGameManager.GameIsNotOk())
            {
                CrashReporting.Init("YOUR_CRASH_REPORTING_APP_ID", GameSettings.RetrieveLinkerTimestamp().ToString(), SteamHandle.PlayerName);
            }

        }
        catch (Exception e)
        {
            Debug.LogError("CrashReporting had :" + e);
        }
    }

    void Start()
    {
        StartCoroutine(SendEventHelper());
    }

    public static void SendUnlock(string ID)
    {
        SendEvent("Unlock"
            , new Dictionary<string, object>
                {{"ID", ID}, {"Time", SaveGameManager.TotalPlayTime()}});
    }

    /// <summary>
    /// Shared by every caller; 30 is only the initial capacity, and the stack grows past it.
    /// </summary>
    private static Stack<Pair<string, Dictionary<string, object>>> SendStack = new Stack<Pair<string, Dictionary<string, object>>>(30);
    /// <summary>
    /// Runs forever: every 3 seconds it drains the stack, pausing 0.5 seconds between sends.
    /// Consecutive failures lengthen the wait: the first failure waits 10 seconds, a second in a
    /// row 20, and any success resets the count to zero. A popped event is not pushed back,
    /// whatever the result.
    /// </summary>
    static IEnumerator SendEventHelper()
    {
        int errorCount = 0;
        while (true)
        {
            yield return new WaitForSeconds(3.0f);
            while (SendStack.Count !=0)
            {
                Pair<string, Dictionary<string, object>> t;
                t = SendStack.Pop();
                AnalyticsResult result = Analytics.CustomEvent(t.First, t.Second);
                // Compares the result's name, so any value other than Ok counts as a failure.
                if(result.ToString() != "Ok")
                {
                    print("Analytics = " + result);
                    errorCount++;
                    yield return new WaitForSeconds(errorCount*10);
                }else{
                    errorCount = 0;
                }
                yield return new WaitForSeconds(0.5f);
            }
        }
    }

    public static void SendEvent(string key, string paramName, object param1)
    {
        SendEvent(key, new Dictionary<string, object>() { { paramName, param1 } });
    }

    /// <summary>
    /// Sends one event per item for both players: their classes, their weapons, every misc power,
    /// and the first three upgrades of each player.
    /// </summary>
    public static void SendStartParams(CharMainHandle player1, CharMainHandle player2)
    {
        SendEvent("StartCharacter", "ID", player1.Stats.charClassNew.ToStringFast());
        SendEvent("StartCharacter", "ID", player2.Stats.charClassNew.ToStringFast());

        SendEvent("StartWeapon", "ID", player1.CurrentWeapon.ID);
        SendEvent("StartWeapon", "ID", player2.CurrentWeapon.ID);

        foreach(var power in player1.Stats.MiscPowers.Concat(player2.Stats.MiscPowers))
        {
            SendEvent("StartMiscPower", "I-D", power.ID);
        }

        foreach(var upgrade in player1.CharacterUpgrades.Take(3).Concat(player2.CharacterUpgrades.Take(3)))
        {
            SendEvent("StartTrinkets", "ID", upgrade.ID);
        }
    }

    /// <summary>
    /// The largest entry in the reputation chart decides the most-liked race and, on a win, the end
    /// type: a top value of 3 or more reports an alliance with that race, and anything lower
    /// reports the king as killed. Both outcomes end with the race and the ratio of the top value
    /// to the chart's total.
    /// </summary>
    public static void SendGameEnd(bool didWin)
    {
        var maxRep = SingletonWithFullInspector<PartyManager>.Instance.AllienceChart.MaxElement(x => x.Value);
        var maxRepAmount = maxRep.Value;
        var maxRepRace = maxRep.Key.ToStringFast();
        if (didWin)
        {
            SendEvent("WonGame", GetEndGameDic());

            var player1 = SingletonWithFullInspector<PartyManager>.Instance.Player1;
            var player2 = SingletonWithFullInspector<PartyManager>.Instance.Player2;

            SendEvent("WonGame_Character", "ID", player1.Stats.charClassNew.ToStringFast());
            SendEvent("WonGame_Character", "ID", player2.Stats.charClassNew.ToStringFast());

            SendEvent("WonGame_Weapon", "ID", player1.CurrentWeapon.ID);
            SendEvent("WonGame_Weapon", "ID", player2.CurrentWeapon.ID);

            foreach (var power in player1.Stats.MiscPowers.Concat(player2.Stats.MiscPowers))
            {
                SendEvent("WonGame_MiscPower", "I-D", power.ID);
            }

            foreach (var upgrade in player1.CharacterUpgrades.Take(3).Concat(player2.CharacterUpgrades.Take(3)))
            {
                SendEvent("WonGame_Trinkets", "ID", upgrade.ID);
            }


            // Puts the class with the larger enum value first, so the same pair of classes gives
            // the same team string whichever player holds which.
            var teamString = String.Empty;
            if (player1.Stats.charClassNew > player2.Stats.charClassNew)
            {
                teamString = player1.Stats.charClassNew.ToStringFast() + "-" + player2.Stats.charClassNew.ToStringFast();
            }
            else
            {
                teamString = player2.Stats.charClassNew.ToStringFast() + "-" + player1.Stats.charClassNew.ToStringFast();
            }
            SendEvent("WonGameTeam", "Team", teamString);

            if (maxRepAmount >= 3)
            {
                SendEvent("WinGameEndType", "Type", "Allied_" + maxRepRace);
            }
            else
            {
                SendEvent("WinGameEndType", "Type", "VornKing_Killed");
            }
        }
        else
        {
            SendEvent("LoseGame", GetEndGameDic());
            SendEvent("LoseMaxReputation", "MaxRep", maxRepAmount);
        }

        SendEvent("Race_Beloved", "MaxRepRace", maxRepRace);
        SendEvent("Race Progress Distribution Index", "MaxRace/TotalRace", maxRepAmount/SingletonWithFullInspector<PartyManager>.Instance.AllienceChart.Sum(x => x.Value));
    }

    public static Dictionary<string, object> GetEndGameDic()
    {
        // Adds half a second before the whole-day division; with MapTime 250 and 100-second days,
        // this gives int(2.505) = 2, which becomes day 3 on the next line.
        var day = (int)((MapGenerator.Instance.MapTime+.5f)/MapGenerator.Instance.OneDayInSeconds);
        day += 1; // day counter starts at 1 not 0
        return new Dictionary<string, object>()
            {
                {"Day", day},
                {"Frag", PartyManager.Instance.Frag},
                {"Dust", PartyManager.Instance.Dust},
                {"Rune", PartyManager.Instance.Rune},
                {"Food", PartyManager.Instance.Food},
                {"难度", MapGenerator.GetCurrentDifficulty()},
                {"UpgradeHeadHilt", SaveGameManager.Data.NumberOfHeadHiltUpgrades},
                {"UpgradeEnchantment", SaveGameManager.Data.NumberOfEnchantmentUpgrades},
                {"UpgradeMisc", SaveGameManager.Data.NumberOfMiscUpgrades},
            };
    }

    /// <summary>
    /// A razed island is reported as razed whatever its category; altar, inn and bazaar islands get
    /// fixed labels, and every other island reports its flora.
    /// </summary>
    public static void LandedOnIsland(IslandHandler island)
    {
        if (island.Razed)
        {
            SendEvent("IslandVisited", "Type", "毁坏");
        }
        else if (island.Catagory == EncounterCategory.Altar)
        {
            SendEvent("IslandVisited", "Type", "祭坛");
        }
        else if (island.Catagory == EncounterCategory.Inn)
        {
            SendEvent("IslandVisited", "Type", "酒馆");    
        }
        else if(island.Catagory == EncounterCategory.Bazaar)
        {
            SendEvent("IslandVisited", "Type", "集市");
        }else
        {
            SendEvent("IslandVisited", "Type", island.FloraHere.ToString());
        }
    }

    /// <summary>
    /// Only queues the event, and param may be null; the actual send happens later in
    /// SendEventHelper.
    /// </summary>
    public static void SendEvent(string key, Dictionary<string, object> param = null)
    {
        SendStack.Push(new Pair<string, Dictionary<string, object>>(key, param));
    }
}
