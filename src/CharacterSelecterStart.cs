/*
 * Runs the start button of the character-selection screen. A click builds one player character
 * from each of the two selection panels and stores both in BattleSetter.StaticPlayersSpawned. It
 * then reports them to analytics, saves the chosen difficulty and starts loading the loading
 * scene. Scene activation is held back until the loading cloud has gone to black; then both
 * characters are moved under CharacterManager and the scene is allowed to activate.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using Random = UnityEngine.Random;


public class CharacterSelecterStart : MonoBehaviour
{
	public CharacterSelectionPanelController panel1;
	public CharacterSelectionPanelController panel2;
	public DifficultySelection Difficulty;

	void Start()
	{
		UIEventListener.Get(gameObject).onClick += OnClickStart;
		UIEventListener.Get(gameObject).onHover += HandleOnHover;
	}

	void HandleOnHover(GameObject go, bool state)
	{
		go.GetComponentInParent<Animator>().SetTrigger(state ? "rollOver" : "rollOut");
	}

	/// <summary>
	/// Finds the selected weapon's position in the class weapon list by equality, falling back to 0
	/// if it is not found. For example, with list [A, B, C] and C selected, weaponID becomes 2.
	/// Powers, upgrades and name are then set on the returned controller, and MiscPowers goes onto
	/// the object returned by GetClone.
	/// </summary>
	CharMainHandle GetCharacter(CharacterSelectionPanelController panel)
	{
		AnimatedClassType charClassNew = panel.CurrentCharacter.charClassNew;
		int weaponID = 0;
		WeaponManager.Weapon[] weaponListForClass = WeaponManager.Instance.GetWeaponListForClass(charClassNew);
		for (int i = 0; i < weaponListForClass.Length; i++)
		{
			if (weaponListForClass[i] == panel.SelectedWeapon)
			{
				weaponID = i;
				break;
			}
		}
		CharMainHandle charControllerByClass = CharacterManager.Instance.GetCharControllerByClass(charClassNew, CharacterSide.Player, weaponID, -1);
		charControllerByClass.Stats = charControllerByClass.Stats.GetClone();
		charControllerByClass.Stats.MiscPowers = panel.SelectedPowers;
		charControllerByClass.CharacterUpgrades = new List<TraitManager.Upgrade>(panel.SelectedTrinkets);
		charControllerByClass.name = panel.NameEnterLabel.value;
		// A blank name field falls back to "Hero", which is also written into the save data.
		if (charControllerByClass.name == string.Empty)
		{
			charControllerByClass.name = "Hero";
		}
		charControllerByClass.SaveData.PlayerName = charControllerByClass.name;
		return charControllerByClass;
	}

	void OnClickStart(GameObject go)
	{
		SaveGameManager.ResetCurrentGame();
		// Unsubscribing before the roster is built keeps a second click from building and loading
		// twice.
		UIEventListener.Get(gameObject).onClick -= OnClickStart;
		BattleSetter.StaticPlayersSpawned = new List<CharMainHandle>(2);
		BattleSetter.StaticPlayersSpawned.Add(GetCharacter(panel1));
		BattleSetter.StaticPlayersSpawned.Add(GetCharacter(panel2));
		AnalyticsManager.SendStartParams(BattleSetter.StaticPlayersSpawned[0], BattleSetter.StaticPlayersSpawned[1]);
		DoNext();
	}

	void DoNext()
	{
		SaveGameManager.GlobalPrefs.SetValue("难度", Difficulty.currentDif);

		AsyncOperation handle = Application.LoadLevelAsync("03LoadingScene");
		// Holds the loaded scene inactive until the fade callback below sets this back to true.
		handle.allowSceneActivation = false;
		Singleton<LoadingCloudHandle>.Instance.GoToBlack(delegate
		{
			foreach (CharMainHandle item in BattleSetter.StaticPlayersSpawned)
			{
				item.transform.SetParent(CharacterManager.Instance.transform, false);
			}
			handle.allowSceneActivation = true;
		});
	}
}
