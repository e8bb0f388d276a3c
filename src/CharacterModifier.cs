/*
 * Inspector tool for editing character classes and their powers held in MainClassHolder and
 * EnemyClassHolder. A class is looked up by name text or chosen directly, then loaded into Result
 * from the main list first and the enemy list second. It is edited in the inspector and written
 * back by SaveEdit, which saves the manager and both holders and then checks enemy prefabs. Powers
 * follow the same pattern: PowerSearch finds the first power whose name contains the text, and
 * SavePowerEdit writes it back into the slot it came from. CharacterResultShow and PowerResultShow
 * decide whether the result fields are drawn.
 */
using FullInspector;
using FullSerializer;
using System.Linq;

public class CharacterModifier : BaseBehavior
{
	[InspectorOrder(-2)]
	public string ClassToSearch;
	[InspectorOrder(0)]
	public AnimatedClassType ClassToEdit;

	[InspectorOrder(3)][InspectorShowIf("CharacterResultShow")]
	public CharacterStatHolder Result;

	[InspectorOrder(4)][InspectorMargin(20)]
	public string PowerNameToSearch;
	/// <summary>
	/// Lower-case copy of the last searched text, reused by SavePowerEdit to find the slot again.
	/// </summary>
	private string _lastSearchText;

	[InspectorOrder(7)][InspectorShowIf("PowerResultShow")]
	public Power PowerResults;

	public CharacterManager ManagerLink;
    public MainClassHolder MainClassLink;
	public EnemyClassHolder EnemyLink;


	[InspectorOrder(-1)][InspectorButton]
	private void GetClassByName()
	{
		// GetValues returns values sorted by their underlying number, so the first value in that
		// order whose name contains the text, ignoring case, is chosen and loaded.
		foreach (AnimatedClassType classType in System.Enum.GetValues(typeof(AnimatedClassType)).Cast<AnimatedClassType>())
		{
			if (classType.ToString().ToLower().Contains(ClassToSearch.ToLower()))
			{
				ClassToEdit = classType;
				GetClassToEdit();
				return;
			}
		}
	}

	[InspectorButton][InspectorOrder(1)]
	private void GetClassToEdit()
	{
		// DontUse marks the empty state, so nothing is loaded.
		if (ClassToEdit == AnimatedClassType.DontUse)
		{
			return;
		}

		int index = MainClassLink.MainClassList.FindIndex( X=> X.charClassNew == ClassToEdit);
		if (index != -1)
		{
			// Result refers to the list's own holder object, so inspector edits change the list
			// even before SaveEdit runs.
			Result = MainClassLink.MainClassList[index];
		} else
		{
			Result = EnemyLink.EnemyClassList.FirstOrDefault(x => x.charClassNew == ClassToEdit);
		}
        
		// A class found in neither list gets a fresh holder. SaveEdit later appends it to the
		// enemy list, because it is not found in the main list.
		if (Result == null)
		{
			Result = new CharacterStatHolder();
			Result.charClassNew = ClassToEdit;
		}
	}

	[InspectorButton][InspectorOrder(2)]
	private void SaveEdit()
	{
		if (!CharacterResultShow)
		{
			return;
		}
		// The slot is the loaded holder's class, not the dropdown's, which may have changed since.
		int index = MainClassLink.MainClassList.FindIndex(X => X.charClassNew == Result.charClassNew);
		if (index != -1)
		{
			MainClassLink.MainClassList[index] = Result;
		} else
		{
			index = EnemyLink.EnemyClassList.FindIndex(X => X.charClassNew == Result.charClassNew);
			if (index != -1)
			{
				EnemyLink.EnemyClassList[index] = Result;
			} else
			{
				EnemyLink.EnemyClassList.Add(Result);
			}
		}
		ManagerLink.CheckCharactersForProblems(Result);

		// Resetting to DontUse hides the Result field through CharacterResultShow until another
		// class is loaded.
		Result = new CharacterStatHolder();
		Result.charClassNew = AnimatedClassType.DontUse;
							
		ManagerLink.SaveState();
        MainClassLink.SaveState();

        EnemyLink.SaveState();
		CheckPrefabAssignments();
	}

	private bool CharacterResultShow
	{
		get
		{
			return Result != null && Result.charClassNew != AnimatedClassType.DontUse;
		}
	}

	[InspectorButton][InspectorOrder(5)]
	private void PowerSearch()
	{
		// An empty text would be contained in every name, so it is ignored.
		if (string.IsNullOrEmpty(PowerNameToSearch))
		{
			return;
		}
		_lastSearchText = PowerNameToSearch.ToLower();
		// Search order is main classes before enemies, and within each class attack, then misc,
		// then move powers. The first name containing the text wins, so a text shared by several
		// names returns the earliest one in that order.
		foreach (CharacterStatHolder MainClass in MainClassLink.MainClassList)
		{
			foreach (Power p in MainClass.AttackPowers)
			{
				if (p.Name.ToLower().Contains(_lastSearchText))
				{
					PowerResults = p;
					return;
				}
			}
			foreach (Power p in MainClass.MiscPowers)
			{
				if (p.Name.ToLower().Contains(_lastSearchText))
				{
					PowerResults = p;
					return;
				}
			}
			foreach (Power p in MainClass.MovePowers)
			{
				if (p.Name.ToLower().Contains(_lastSearchText))
				{
					PowerResults = p;
					return;
				}
			}
		}
		foreach (CharacterStatHolder EnemyClass in EnemyLink.EnemyClassList)
		{
			foreach (Power p in EnemyClass.AttackPowers)
			{
				if (p.Name.ToLower().Contains(_lastSearchText))
				{
					PowerResults = p;
					return;
				}
			}
			foreach (Power p in EnemyClass.MiscPowers)
			{
				if (p.Name.ToLower().Contains(_lastSearchText))
				{
					PowerResults = p;
					return;
				}
			}
			foreach (Power p in EnemyClass.MovePowers)
			{
				if (p.Name.ToLower().Contains(_lastSearchText))
				{
					PowerResults = p;
					return;
				}
			}		
		}
	}

	[InspectorOrder(6)][InspectorButton]
	private void SavePowerEdit()
	{
		// "42" is written after every successful save, so pressing save again does nothing until a
		// new search runs; nor does it before the first search.
		if (_lastSearchText == null || _lastSearchText == "42")
		{
			return;
		}
		// The power is checked before it is written back.
		ManagerLink.CheckPowerForProbles(PowerResults);
		// This walks the same order as PowerSearch, so it writes back into the slot that search
		// returned: the one holding the found power itself, or else the first name holding the text.
		foreach (CharacterStatHolder MainClass in MainClassLink.MainClassList)
		{
			for (int i = 0; i < MainClass.AttackPowers.Length; i++)
			{
				Power p = MainClass.AttackPowers[i];
				if (p == PowerResults || p.Name.ToLower().Contains(_lastSearchText))
				{
					MainClass.AttackPowers[i] = PowerResults;
					_lastSearchText = "42";
					PowerResults = null;
					PowerNameToSearch = string.Empty;
					// Only this component and the holder that owned the slot are saved here; the
					// manager is not.
					SaveState();
					MainClassLink.SaveState();
					return;
				}
			}
			for (int i = 0; i < MainClass.MiscPowers.Length; i++)
			{
				Power p = MainClass.MiscPowers[i];
				if (p == PowerResults || p.Name.ToLower().Contains(_lastSearchText))
				{
					MainClass.MiscPowers[i] = PowerResults;
					_lastSearchText = "42";
					PowerResults = null;
					PowerNameToSearch = string.Empty;
					SaveState();
					MainClassLink.SaveState();
					return;
				}
			}
			for (int i = 0; i < MainClass.MovePowers.Length; i++)
			{
				Power p = MainClass.MovePowers[i];
				if (p == PowerResults || p.Name.ToLower().Contains(_lastSearchText))
				{
					MainClass.MovePowers[i] = PowerResults;
					_lastSearchText = "42";
					PowerResults = null;
					PowerNameToSearch = string.Empty;
					SaveState();
					MainClassLink.SaveState();
					return;
				}
			}
		}
		foreach (CharacterStatHolder EnemyClass in EnemyLink.EnemyClassList)
		{
			for (int i = 0; i < EnemyClass.AttackPowers.Length; i++)
			{
				Power p = EnemyClass.AttackPowers[i];
				if (p == PowerResults || p.Name.ToLower().Contains(_lastSearchText))
				{
					EnemyClass.AttackPowers[i] = PowerResults;
					_lastSearchText = "42";
					PowerResults = null;
					PowerNameToSearch = string.Empty;
					SaveState();
					EnemyLink.SaveState();
					return;
				}
			}
			for (int i = 0; i < EnemyClass.MiscPowers.Length; i++)
			{
				Power p = EnemyClass.MiscPowers[i];
				if (p == PowerResults || p.Name.ToLower().Contains(_lastSearchText))
				{
					EnemyClass.MiscPowers[i] = PowerResults;
					_lastSearchText = "42";
					PowerResults = null;
					PowerNameToSearch = string.Empty;
					SaveState();
					EnemyLink.SaveState();
					return;
				}
			}
			for (int i = 0; i < EnemyClass.MovePowers.Length; i++)
			{
				Power p = EnemyClass.MovePowers[i];
				if (p == PowerResults || p.Name.ToLower().Contains(_lastSearchText))
				{
					EnemyClass.MovePowers[i] = PowerResults;
					_lastSearchText = "42";
					PowerResults = null;
					PowerNameToSearch = string.Empty;
					SaveState();
					EnemyLink.SaveState();
					return;
				}
			}
		}
	}

	private bool PowerResultShow
	{
		get
		{
			return PowerResults != null;
		}
	}

	[InspectorButton]
	private void CheckPrefabAssignments()
	{
		foreach (CharacterStatHolder chara in EnemyLink.EnemyClassList)
		{
			// Every enemy needs at least one prefab. The first prefab's name, minus its last four
			// characters, is the prefix that all its prefabs must start with; for example, a
			// ten-character first name gives a six-character prefix.
			var firstAnimator = chara.PrefabList.FirstOrDefault();
			if (firstAnimator == null)
			{
				UnityEngine.Debug.LogError(chara.charClassNew + " has empty prefab place");
				continue;
			}
			var classPref = firstAnimator.name.Substring(0, firstAnimator.name.Length - 4);
			foreach (UnityEngine.Animator pref in chara.PrefabList)
			{
				if (!pref.name.StartsWith(classPref))
				{
					UnityEngine.Debug.LogError(chara.charClassNew + " has wrong prefab assigned! " + pref.name);
				}
			}
		}
	}

	[InspectorButton]
	private void CheckEmptyFX()
	{
		// Only misc and attack powers of enemy classes are checked. An entry is reported when it
		// has no FX prefab and its sound is either missing or named with the "fx_" prefix.
		foreach (CharacterStatHolder chara in EnemyLink.EnemyClassList)
		{
			foreach (Power power in chara.MiscPowers.Concat(chara.AttackPowers))
			{
				foreach (Power.PowerFXHolder fx in power.FxList)
				{
					if (fx.FXPref == null)
					{
						if (fx.SoundFX == null || fx.SoundFX.name.StartsWith("fx_"))
						{
							UnityEngine.Debug.Log("FX Empty: " + chara.charClassNew.ToStringFast() + " - " + power.Name);
						}
					}
				}
			}
		}
		
	}
}
