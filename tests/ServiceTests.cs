using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

public class ServiceTests : SceneTest
{
    [Fact]
    public void OfflineThePlayerIsTheSystemUserAndAchievementsOnlyKeepTheirCounts()
    {
        Run("scene 01MainMenu");
        Assert.False(SteamHandle.SteamConnected);
        Assert.Equal(Environment.UserName, SteamHandle.PlayerName);

        var achievements = new GameObject("Achievements").AddComponent<SteamAchievementsHandle>();
        achievements.GiveFromReward("beaten");
        achievements.FoodEaten(2);
        achievements.FoodEaten(3);

        Assert.Equal(5, (int)Read("Player1.savj")["FoodEaten"]);
    }

    [Fact]
    public void AnErrorReportLandsInTheParseFile()
    {
        Run("scene 01MainMenu");
        new GameObject("Encounters").AddComponent<EncounterManager>().CurrentEncounter = new Encounter_Holder { EncounterName = "Wreck" };

        ParseHandle.SendError("FinishPower : no target");

        var report = JObject.Parse(File.ReadAllLines(Path.Combine(Application.persistentDataPath, "Parse", "Errors.jsonl")).Single());
        Assert.Equal("Wreck", (string)report["EncounterName"]);
        Assert.Equal(Environment.UserName, (string)report["User"]);
        Assert.Equal("FinishPower : no target", (string)report["Error"]);
    }
}
