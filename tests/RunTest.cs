using System.Linq;
using UnityEngine;

/// <summary>
/// A run of the game scene: an encounter is reached as an island's quest the ship sails into, and a
/// dialog's bubbles are clicked as `show` lists them.
/// </summary>
public abstract class RunTest : SceneTest
{
    protected static MapGenerator Map
    {
        get { return SingletonWithFullInspector<MapGenerator>.Instance; }
    }

    protected static PartyManager Party
    {
        get { return SingletonWithFullInspector<PartyManager>.Instance; }
    }

    protected static Transform Ship
    {
        get { return Singleton<PlayerShipHandle>.Instance.transform; }
    }

    /// <summary>The portal's dialog of a new run, then its Sail choice: the sea map.</summary>
    protected void NewRun()
    {
        Run("scene 04Game", "click Choice1/Frame/Icon", "wait 1");
    }

    /// <summary>The map runs slowed down while the ship is still, and so does the save's half-second wait.</summary>
    protected void Saved()
    {
        Run("wait 5");
        WaitForSave();
    }

    /// <summary>From a new run's portal (or the sea), the encounter waits on a lone island the ship lands on.</summary>
    protected void Land(string encounter)
    {
        if (Map == null)
            NewRun();
        var island = Map.IslandList.First(x => x.Catagory == EncounterCategory.NotAssigned && x.PreSetEncounter == null
            && Map.IslandList.All(y => y == x || (y.transform.position - x.transform.position).magnitude > 4));
        island.SetQuest(EncounterDatabase.AllEncounters.First(x => x.EncounterName == encounter));
        SailTo(island);
    }

    protected void SailTo(IslandHandler island)
    {
        Ship.position = island.transform.position + new Vector3(-1.5f, 0, 0);
        Run("hold D 1", "wait 2");
    }

    /// <summary>Clicks the bubble `show` lists with this text, then lets the next dialog come.</summary>
    protected void Choose(string text)
    {
        var line = Shown().Split('\n').Last(x => x.Contains("/Choices/Choice") && x.Contains("\"" + text + "\""));
        Run("click " + line.Trim().Split(':')[0] + "/Frame/Icon", "wait 3");
    }

    protected string Shown()
    {
        var from = Output.ToString().Length;
        Run("show");
        return Output.ToString().Substring(from);
    }
}
