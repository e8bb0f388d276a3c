/*
 * Holds tunable balance values edited in the inspector and reached through a singleton, plus
 * helpers derived from them. HealthCuredByFood scales food healing by the save's difficulty.
 * FillCrate rolls a crate's resource type and amount from the crate weights and ranges. The debug
 * flags are hard-coded to false, so ForceEncounter depends only on the static builder switch.
 * Static helpers report the build version and the link time of the calling assembly.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FullInspector;

public class GameSettings : SingletonWithFullInspector<GameSettings> {
    public const float MoveDurationPerHex = 0.4f;
    public const float CameraShakePower = 0.3f;

    /// <summary>
    /// Shown in the inspector only while ForceEncounter is true, which here means
    /// ForceEncounterFromBuilder is set.
    /// </summary>
    [InspectorShowIf("ForceEncounter")]
    public string EncounterName;

    [InspectorHeader("General")]
    [InspectorMargin(10)]
    public int StartingFrags;
    public int StartingDust;
    public int StartingRune;
    public int StartingFood;

    [InspectorHeader("Pack resources")]
    [InspectorComment("Try adjusting pack resources first as they are used more broadly.")]
    public Vector2 FragmentRewardRange;
    public Vector2 DustRewardRange;
    public Vector2 RuneRewardRange;
    public Vector2 FoodRewardRange;

    public struct ResourceSizes {
        public int Small;
        public int Medium;
        public int Large;
    }

	public struct RichPoorIndex {
		public int PoorLimit;
		public int RichLimit;
	}

	[InspectorComment("These are the single given resources.")]
    public Dictionary<ResourceTypes, ResourceSizes> ResourcePayAmonth;
    public Dictionary<ResourceTypes, RichPoorIndex> ResourcePoorIndex;
    /// <summary>
    /// The range attribute only limits inspector editing; code can still assign values outside 0 to
    /// 100.
    /// </summary>
    [InspectorRange(0, 100)]
    public int FragChance, DustChance, FoodChance;
    public Vector2 CrateFragRange, CrateFoodRange, CrateDustRange, CrateRuneRange;
	public int NumberOfBeaconsNeeded = 2;

    [InspectorHeader("Reputation")]
    [InspectorMargin(10)]
    public float ReputationRewardSmall = 1;
    public float ReputationRewardMedium = 2;
    public float ReputationRewardLarge = 3;
    public float RepForLevel1 = 3;
    public float RepForLevel2 = 8;
    public float RepForLevel3 = 15;
    public float InflueceFor1Comp = 5;
    public float InflueceFor2Comp = 10;

    [InspectorHeader("Resources")]
    [InspectorMargin(10)]
    public int MaxDustCarryLimit = 20;
    public int UpgradeCost = 20;
    public int UpgradeCostEnchantment = 4;
    public int HealthCuredPerFood = 2;

    [InspectorHeader("Map setting")]
    [InspectorMargin(10)]
    public Vector2 ReputationChanceSlot = new Vector2(5, 10);
    public float CrateChanceFrag = 40;
    public float CrateChanceFood = 20;
    public float CrateChanceDust = 20;
    public float CrateChanceRune = 1;

    /// <summary>
    /// Static, so Unity does not save it with the settings asset and it must be set at runtime; it
    /// is the only way ForceEncounter becomes true.
    /// </summary>
    public static bool ForceEncounterFromBuilder = false;

    [InspectorHeader("Debug Settings")]
    [InspectorComment("If you delete your save game by mistake. Go to hamam!")]
    public bool ForceEncounter {
        get { return ForceEncounterS || ForceEncounterFromBuilder; }
    }

    public bool QuickBattle {
        get { return false; }
    }

    public bool ForceEncounterS {
        get { return false; }
    }

    public bool SkipIntroScene {
        get { return false; }
    }

    public bool IgnoreSaveGameCheck {
        get { return false; }
    }

    public bool PrintBattleDebug {
        get { return false; }
    }
    
	/// <summary>
	/// InspectorButton exposes this method as an editor button, so it runs from the inspector
	/// rather than from game code.
	/// </summary>
	[InspectorButton]
	[InspectorOrder(0)]
	void NewGame() {
        SaveGameManager.ResetCurrentGame();
	}

	[InspectorButton]
	[InspectorOrder(1)]
	void ClearEverything() {
        SaveGameManager.ResetCurrentProfile();
	}

	/// <summary>
	/// Difficulty 0 doubles the base, 1 keeps it, 2 halves it with integer division (base 3 gives
	/// 1), and any other value falls back to the base.
	/// </summary>
	public int HealthCuredByFood {
        get { 
            switch(SaveGameManager.GetDifficulty()) {
                case 0:
                    return HealthCuredPerFood * 2;
                case 1:
                    return HealthCuredPerFood;
                case 2:
                    return HealthCuredPerFood / 2;
            }
            return HealthCuredPerFood;
        }
    }
    public static string BUILD_NO
    {
      get
      {
        System.Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        return version.ToString();
      }
    }
    /// <summary>
    /// Loads only the first 2048 bytes of the caller's assembly file, so a PE header placed beyond
    /// that makes the BitConverter reads throw.
    /// </summary>
    public static DateTime RetrieveLinkerTimestamp()
    {
      string filePath = System.Reflection.Assembly.GetCallingAssembly().Location;
      const int c_PeHeaderOffset = 60;
      const int c_LinkerTimestampOffset = 8;
      byte[] b = new byte[2048];
      System.IO.Stream s = null;
      try
      {
        s = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        s.Read(b, 0, 2048);
      }
      finally
      {
        if (s != null)
        {
          s.Close();
        }
      }
      // Offset 60 holds the file position of the PE header; the link time stamp sits 8 bytes into
      // it as seconds since the Unix epoch.
      int i = System.BitConverter.ToInt32(b, c_PeHeaderOffset);
      int secondsSince1970 = System.BitConverter.ToInt32(b, i + c_LinkerTimestampOffset);
      DateTime dt = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
      dt = dt.AddSeconds(secondsSince1970);
      dt = dt.AddHours(3);
      return dt;
    }

    /// <summary>
    /// Weighted roll: weights 40, 20, 20, 1 give a roll in 0..81, and a roll of 50 fails the Frag
    /// test (&lt;40) but passes Food (&lt;60). If every weight is zero the roll is 0, every strict
    /// test fails and the crate becomes Rune.
    /// </summary>
    public void FillCrate(ref MapCrateHandle cr) {

		float probab = CrateChanceFrag + CrateChanceFood + CrateChanceDust + CrateChanceRune;
		float rand = UnityEngine.Random.Range(0, probab);

		if (rand < CrateChanceFrag) { 
            cr.Type = ResourceTypes.Frag;
            // The +1 lets int truncation reach the top: range (2,5) rolls 2 to 6 and yields 2..5,
            // or 6 only on an exact top-bound roll.
            cr.Amonth = (int)UnityEngine.Random.Range(CrateFragRange.x, CrateFragRange.y + 1);
        } else if (rand < CrateChanceFrag + CrateChanceFood) {
            cr.Type = ResourceTypes.Food;
            cr.Amonth = (int)UnityEngine.Random.Range(CrateFoodRange.x, CrateFoodRange.y + 1);
        } else if (rand < CrateChanceFrag + CrateChanceFood + CrateChanceDust) {
            cr.Type = ResourceTypes.Dust;
            cr.Amonth = (int)UnityEngine.Random.Range(CrateDustRange.x, CrateDustRange.y + 1);
        } else {
            cr.Type = ResourceTypes.Rune;
            cr.Amonth = (int)UnityEngine.Random.Range(CrateRuneRange.x, CrateRuneRange.y + 1);
        }
    }
}
