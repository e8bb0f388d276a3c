using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// The player's party and what it carries: the two heroes (dead or alive), the companions, the
/// four resources, the reputation with each race, the beacons, the angels' protection and the
/// upgrades bought. Reputation is influence: enough of it opens companion slots.
/// </summary>
public class PartyManager : SingletonWithFullInspector<PartyManager>
{
    /// <summary>
    /// The living party in battle order: the heroes, then the companions.
    /// </summary>
    public static List<CharMainHandle> AllParty = new List<CharMainHandle>();

    public CharMainHandle Player1, Player2;
    public bool Player1IsDead, Player2IsDead;
    public List<CharMainHandle> Companions = new List<CharMainHandle>();

    public int Frag, Food, Dust, Rune;

    public Dictionary<Race, float> AllienceChart;
    public Dictionary<Race, bool> BeaconsActivated = new Dictionary<Race, bool>();
    public Dictionary<CharMainHandle, bool> HasProtection = new Dictionary<CharMainHandle, bool>();
    /// <summary>
    /// Upgrade reward keys given in this run; a misc key holds the upgrade number it rolled.
    /// </summary>
    public Dictionary<string, int> UpgradeDictionary = new Dictionary<string, int>();

    /// <summary>
    /// The two heroes, the dead ones too, then the companions: the portrait slots' order and the
    /// saved team's.
    /// </summary>
    public static List<CharMainHandle> AllPartyWithDead
    {
        get
        {
            var heroes = new[] { Instance.Player1, Instance.Player2 }.Where(x => x != null);
            return heroes.Concat(Instance.Companions).ToList();
        }
    }

    /// <summary>
    /// One companion slot opens per whole point of influence.
    /// </summary>
    public int MaxNumberOfCompanions
    {
        get { return (int)SaveGameManager.Data.TotalInfluence; }
    }

    protected override void Awake()
    {
        base.Awake();
        AllParty = new List<CharMainHandle>();
        // A run in progress carries its resources over; a new run starts with GameSettings' amounts.
        var settings = SingletonWithFullInspector<GameSettings>.Instance;
        Frag = SaveGameManager.pPrefs.GetValue<int>(SaveGameManager.Frag, settings.StartingFrags);
        Food = SaveGameManager.pPrefs.GetValue<int>(SaveGameManager.Food, settings.StartingFood);
        Dust = SaveGameManager.pPrefs.GetValue<int>(SaveGameManager.Dust, settings.StartingDust);
        Rune = SaveGameManager.pPrefs.GetValue<int>(SaveGameManager.Rune, settings.StartingRune);
        if (AllienceChart == null)
        {
            AllienceChart = Enum.GetValues(typeof(Race)).Cast<Race>().ToDictionary(x => x, x => 0f);
        }
    }

    public static bool IsItHero(CharMainHandle chr)
    {
        return chr != null && (chr == Instance.Player1 || chr == Instance.Player2);
    }

    /// <summary>
    /// The alliance level with a race, 0 to 3 by GameSettings' RepForLevel thresholds; a bad
    /// reputation gives the same levels below 0.
    /// </summary>
    public static int GetAllienceScore(Race race)
    {
        var settings = SingletonWithFullInspector<GameSettings>.Instance;
        float reputation = Instance.AllienceChart.GetOrDefault(race);
        int level = new[] { settings.RepForLevel1, settings.RepForLevel2, settings.RepForLevel3 }.Count(x => Math.Abs(reputation) >= x);
        return reputation < 0 ? -level : level;
    }

    /// <summary>
    /// Works the influence out again from the reputation chart, e.g. after it was loaded. All the
    /// good reputation counts: InflueceFor1Comp opens the first companion slot and InflueceFor2Comp
    /// the second, with the progress toward each in between.
    /// </summary>
    public static void ForceUpdateAllice()
    {
        var settings = SingletonWithFullInspector<GameSettings>.Instance;
        float influence = Instance.AllienceChart.Values.Where(x => x > 0).Sum();
        if (influence < settings.InflueceFor1Comp)
        {
            SaveGameManager.Data.TotalInfluence = influence / settings.InflueceFor1Comp;
        }
        else
        {
            SaveGameManager.Data.TotalInfluence = 1 + Mathf.Min(1, (influence - settings.InflueceFor1Comp) / (settings.InflueceFor2Comp - settings.InflueceFor1Comp));
        }
    }

    public void AddReputation(Race race, float reputation)
    {
        AllienceChart[race] = AllienceChart.GetOrDefault(race) + reputation;
        ForceUpdateAllice();
    }

    public void AddBeacon(Race race)
    {
        BeaconsActivated[race] = true;
    }

    /// <summary>
    /// "{Skill_Wizard_Misc_2}" and the misc upgrade rewards name a hero's utility power by the
    /// hero's class and the power's slot, 1 to 3. Null when no hero or slot matches.
    /// </summary>
    public static Power GetPowerFromUpgradeKey(string key)
    {
        var parts = key.Split('_');
        int slot;
        if (parts.Length < 3 || !int.TryParse(parts[parts.Length - 1], out slot))
        {
            return null;
        }
        var hero = new[] { Instance.Player1, Instance.Player2 }.FirstOrDefault(x => x != null && x.Stats.charClassNew.ToStringFast() == parts[0]);
        if (hero == null || slot < 1 || slot > hero.Stats.MiscPowers.Length)
        {
            return null;
        }
        return hero.Stats.MiscPowers[slot - 1];
    }

    public void AddResource(ResourceTypes type, int amount)
    {
        switch (type)
        {
            case ResourceTypes.Frag:
                Frag += amount;
                break;
            case ResourceTypes.Food:
                Food += amount;
                break;
            case ResourceTypes.Dust:
                Dust += amount;
                break;
            case ResourceTypes.Rune:
                Rune += amount;
                break;
        }
    }

    public int GetResource(ResourceTypes type)
    {
        switch (type)
        {
            case ResourceTypes.Frag:
                return Frag;
            case ResourceTypes.Food:
                return Food;
            case ResourceTypes.Dust:
                return Dust;
            default:
                return Rune;
        }
    }

    /// <summary>
    /// A companion of this class joins, if a slot is free, and takes the party's next start tile; the
    /// run remembers it was found (Companion_&lt;class&gt;: the companion select greys it). Null when no
    /// slot is free or the class is not one (DontUse).
    /// </summary>
    public CharMainHandle AddCompanion(AnimatedClassType type)
    {
        if (type == AnimatedClassType.DontUse || Companions.Count >= MaxNumberOfCompanions)
        {
            return null;
        }
        var companion = SingletonWithFullInspector<CharacterManager>.Instance.GetCharControllerByClass(type, CharacterSide.Player);
        Companions.Add(companion);
        AllParty.Add(companion);
        SaveGameManager.SetEncounterVariable("Companion_" + type.ToStringFast(), false);
        companion.TeleportToHex(Singleton<HexManager>.Instance.GetHexByStartIndex(AllParty.Count - 1, true));
        return companion;
    }

    /// <summary>
    /// A companion leaves: the one of the named class, or any when the name is "Random". Null
    /// when there is none to leave.
    /// </summary>
    public CharMainHandle RemoveRandomCompanion(string className)
    {
        var companion = className.Equals("Random", StringComparison.OrdinalIgnoreCase)
            ? Companions.RandomItem()
            : Companions.FirstOrDefault(x => x.Stats.charClassNew.ToStringFast().Equals(className, StringComparison.OrdinalIgnoreCase));
        if (companion == null)
        {
            return null;
        }
        Companions.Remove(companion);
        AllParty.Remove(companion);
        HasProtection.Remove(companion);
        Destroy(companion.gameObject);
        return companion;
    }

    /// <summary>
    /// A fallen member leaves the party and is hidden. A hero stays in AllPartyWithDead, marked
    /// dead, until raised; a companion is gone.
    /// </summary>
    public void RemoveDeadHero(CharMainHandle chr)
    {
        AllParty.Remove(chr);
        if (chr == Player1)
        {
            Player1IsDead = true;
        }
        else if (chr == Player2)
        {
            Player2IsDead = true;
        }
        else
        {
            Companions.Remove(chr);
        }
        chr.gameObject.SetActive(false);
    }

    /// <summary>
    /// Brings every dead hero back at full health; returns the first one raised.
    /// </summary>
    public CharMainHandle RaiseHeroes()
    {
        CharMainHandle raised = null;
        if (Player2IsDead)
        {
            Player2IsDead = false;
            raised = Raise(Player2, Mathf.Min(1, AllParty.Count));
        }
        if (Player1IsDead)
        {
            Player1IsDead = false;
            raised = Raise(Player1, 0);
        }
        return raised;
    }

    private CharMainHandle Raise(CharMainHandle hero, int partyIndex)
    {
        hero.gameObject.SetActive(true);
        hero.CurrentHealth = hero.MaxHealth;
        AllParty.Insert(partyIndex, hero);
        return hero;
    }
}
