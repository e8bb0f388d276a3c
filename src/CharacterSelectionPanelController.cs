/*
 * Drives one player's half of a two-player character-selection screen. The player picks a class, a
 * weapon, three powers and three trinkets, each from a popup shown by ClassSelect, plus a name.
 * Start restores earlier picks from global prefs under keys prefixed "1" or "2", and each setter
 * writes back to prefs only once initDone is set. The panel reads and changes its OtherPanel
 * partner: only one popup stays open across both panels, the partner's class and trinkets are
 * disabled in menus, and rerolled names avoid the partner's name. SetCharacter resets every slot
 * to class defaults, which restored prefs then override.
 */
using System;
using UnityEngine;
using System.Collections;
using System.Linq;
using Google2u;


public class CharacterSelectionPanelController : MonoBehaviour
{
	public bool IsPlayer1;
	public CharacterSelectionPanelController OtherPanel;
	public CharacterClassSelectionController ClassSelect;
	public UI2DSprite ClassSelector;
	public UI2DSprite WeaponSelector;
	public UI2DSprite MovementSkill;
	public UI2DSprite[] WeaponSkills;
	public UI2DSprite[] SkillSelectors;
	public UI2DSprite[] TrinketSelectors;
	public Transform CharacterAvatarPos;
	public UILabel[] Stats;

	public Sprite FrameBigHoverSprite;
	public Sprite FrameBigNormalSprite;
	public Sprite FrameSmallHoverSprite;
	public Sprite FrameSmallNormalSprite;

	public CharacterStatHolder CurrentCharacter;

	public Power[] SelectedPowers;
	public TraitManager.Upgrade[] SelectedTrinkets;
	public WeaponManager.Weapon SelectedWeapon;
	public UISprite BackCatch;
	public UIInput NameEnterLabel;
	public UI2DSprite NameDice;
	public GameObject HackedText;

	private bool initDone = false;
	bool hacked = false;

	GameObject OpenedMenuOwner;
	Transform avatar;

	public AudioClip HoverSound;
	public AudioClip ClickSound;

	IEnumerator Start()
	{
		// Player 2 resumes a frame later, so player 1's arrays and name already exist when player
		// 2's SetCharacter excludes the partner's trinkets and name. Player 1 sees a null partner
		// array, which the check in SetCharacter handles.
		if (!IsPlayer1)
		{
			yield return null;
		}
		// Setters index these by selector position, so they must be at least as long as
		// SkillSelectors and TrinketSelectors.
		SelectedPowers = new Power[3];
		SelectedTrinkets = new TraitManager.Upgrade[3];
		UIEventListener.Get(ClassSelector.gameObject).onClick += ButtonClicked;
		UIEventListener.Get(ClassSelector.gameObject).onHover += HandleOnHoverBig;
		UIEventListener.Get(WeaponSelector.gameObject).onClick += ButtonClicked;
		UIEventListener.Get(WeaponSelector.gameObject).onHover += HandleOnHoverBig;
		foreach (UI2DSprite trinket in TrinketSelectors)
		{
			UIEventListener.Get(trinket.gameObject).onClick += ButtonClicked;
			UIEventListener.Get(trinket.gameObject).onHover += HandleOnHoverSmall;
		}
		foreach (UI2DSprite skill in SkillSelectors)
		{
			UIEventListener.Get(skill.gameObject).onClick += ButtonClicked;
			UIEventListener.Get(skill.gameObject).onHover += HandleOnHoverSmall;
		}
		UIEventListener.Get(BackCatch.gameObject).onClick += HandleBackCatch;
		UIEventListener.Get(NameDice.gameObject).onClick += RerollName;

		// With nothing saved, player 1 starts as class 0 and player 2 as Cleric.
		var cls = (AnimatedClassType)SaveGameManager.GlobalPrefs.GetValue<int>((IsPlayer1 ? "1" : "2") + "chrClass", IsPlayer1 ? 0 : (int)AnimatedClassType.Cleric);
		SetCharacter(cls);
		if (SaveGameManager.GlobalPrefs.HasKey((IsPlayer1 ? "1" : "2") + "chrWeapon"))
		{
			var weaponName = SaveGameManager.GlobalPrefs.GetValue<string>((IsPlayer1 ? "1" : "2") + "chrWeapon");
			// The saved weapon is matched by WeaponName within the restored class; if none
			// matches, the default weapon from SetCharacter stays.
			var wpn = WeaponManager.Instance.GetWeaponListForClass(cls).FirstOrDefault(x => x.WeaponName == weaponName);
			if (wpn != null)
			{
				SetCharacterWeapon(wpn);
			}

		}
		if (SaveGameManager.GlobalPrefs.HasKey((IsPlayer1 ? "1" : "2") + "chrTrinket"))
		{
			var trinkets = SaveGameManager.GlobalPrefs.GetValue<string[]>((IsPlayer1 ? "1" : "2") + "chrTrinket");
			// Restores saved trinket IDs slot by slot; an ID that no longer exists leaves
			// SetCharacter's default in that slot.
			for (int i = 0; i < trinkets.Length; i++)
			{
				var trink = TraitManager.Instance.Trinkets.FirstOrDefault(x => x.ID == trinkets[i]);
				if (trink != null)
				{
					SelectTrinket(i, trink);
				}
			}
		}
		if (SaveGameManager.GlobalPrefs.HasKey((IsPlayer1 ? "1" : "2") + "chrPower"))
		{
			var selecterPowers = SaveGameManager.GlobalPrefs.GetValue<string[]>((IsPlayer1 ? "1" : "2") + "chrPower");
			for (int i = 0; i < selecterPowers.Length; i++)
			{
				// Saved power IDs are looked up only among the current class's MiscPowers, so IDs
				// belonging to another class are skipped.
				var pow = CurrentCharacter.MiscPowers.FirstOrDefault(x => x.ID == selecterPowers[i]);
				if (pow != null)
				{
					SelectPower(i, pow);
				}
			}
		}
		// Set only after restoring, so the SetCharacter and Select calls above do not rewrite
		// prefs.
		initDone = true;
		// When TotalPlayTime exceeds 60 * 30 = 1800 and GameIsNotOk reports true, ButtonClicked
		// ignores every later click and HackedText is shown.
		if (SaveGameManager.TotalPlayTime() > 60 * 30 && SaveGameManager.GameIsNotOk())
		{
			hacked = true;
			if (HackedText != null)
			{
				HackedText.SetActive(true);
			}
		}
	}

	void HandleOnHoverBig(GameObject go, bool state)
	{
		// Swaps the frame sprite and resizes the widget to the sprite's own rect; on hover-in it
		// also shows a class or weapon tooltip and plays the hover sound.
		var s = go.GetComponent<UI2DSprite>();
		s.sprite2D = state ? FrameBigHoverSprite : FrameBigNormalSprite;
		s.width = (int)s.sprite2D.rect.width;
		s.height = (int)s.sprite2D.rect.height;
		if (state)
		{
			if (go == ClassSelector.gameObject)
			{
				MyToolTip.Show("[b]" + CurrentCharacter.charClassNew + "[/b]\n" + Localization.Get(CurrentCharacter.charClassNew + "_Info"));
			}
			else if (go == WeaponSelector.gameObject)
			{
				MyToolTip.Show("[b]" + SelectedWeapon.WeaponName);
			}
		}
		if (state)
		{
			NGUITools.PlaySoundWithRandomPitch(HoverSound, 1f);
		}
	}

	void HandleOnHoverSmall(GameObject go, bool state)
	{
		var s = go.GetComponent<UI2DSprite>();
		s.sprite2D = state ? FrameSmallHoverSprite : FrameSmallNormalSprite;
		s.width = (int)s.sprite2D.rect.width;
		s.height = (int)s.sprite2D.rect.height;
		if (state)
		{
			NGUITools.PlaySoundWithRandomPitch(HoverSound, 1f);
		}
	}

	void HandleBackCatch(GameObject go)
	{
		// A click on the backdrop closes this panel's popup and forgets which selector opened it.
		ClassSelect.CloseMenu();
		OpenedMenuOwner = null;
	}

	void ButtonClicked(GameObject go)
	{
		if (hacked)
		{
			return;
		}
		NGUITools.PlaySoundWithRandomPitch(ClickSound, 1f);
		MyToolTip.Hide();
		// Clicking the selector that opened the current popup toggles it closed.
		if (go == OpenedMenuOwner)
		{
			ClassSelect.CloseMenu();
			OpenedMenuOwner = null;
			return;
		}
		// Closing the partner's popup first keeps at most one popup open across both panels.
		if (OtherPanel.OpenedMenuOwner != null)
		{
			OtherPanel.ClassSelect.CloseMenu();
			OtherPanel.OpenedMenuOwner = null;
		}
		OpenedMenuOwner = go;

		if (go == ClassSelector.gameObject)
		{
			// Lists class values 0 to 8. The classes held by either panel are disabled. Fighter
			// and Cleric are never locked, and the other classes stay locked until an "Unlock_"
			// plus class encounter variable exists, unless AllOpen is set.
			var cl = new CharacterClassSelectionController.ItemHolder[9];
			for (int i = 0; i < 9; i++)
			{
				var cls = (AnimatedClassType)i;
				cl[i].Icon = CharacterManager.Instance.GetStatsByClass(cls).Icon;
				cl[i].obj = i;
				cl[i].disabled = cls == OtherPanel.CurrentCharacter.charClassNew
				|| cls == CurrentCharacter.charClassNew;
				if (cls != AnimatedClassType.Fighter && cls != AnimatedClassType.Cleric && !cl[i].disabled && !CharacterClassSelectionController.AllOpen)
				{
					cl[i].locked = !SaveGameManager.HasEncounterVariable("Unlock_" + cls);
				}
				var msg = "[b]" + cls + "[/b]";
				// Locked entries show an unlock hint only when a localized "_Unlock" key exists.
				if (cl[i].locked)
				{
					string key = cls + "_Unlock";
					if (Localization.dictionary.ContainsKey(key))
						cl[i].toolTip = msg + "\nUnlock Hint: " + Localization.Get(key);
					else
						cl[i].toolTip = msg;
				}
				else
				{
					cl[i].toolTip = msg + "\n" + Localization.Get(cls + "_Info");
				}
			}
			var pos = GetSelectorPos(go);
			// The callback applies the chosen class and clears OpenedMenuOwner, because the popup
			// has closed.
			ClassSelect.SelectAnItem(cl, 3, pos, delegate(CharacterClassSelectionController.ItemHolder arg1)
			                         {
				SetCharacter((AnimatedClassType)arg1.obj);
				OpenedMenuOwner = null;
			});
		}
		else if (go == WeaponSelector.gameObject)
		{
			var wpns = WeaponManager.Instance.GetWeaponListForClass(CurrentCharacter.charClassNew);
			var wps = new CharacterClassSelectionController.ItemHolder[wpns.Length];
			for (int i = 0; i < wpns.Length; i++)
			{
				var wpn = wpns[i];
				wps[i].Icon = wpn.WeaponIcon;
				wps[i].obj = wpn;
				// The current weapon is disabled. The first weapon in the class list is never
				// locked; each other weapon needs "Unlock_" plus its ID.
				wps[i].disabled = wpn == SelectedWeapon;
				if (i != 0 && !CharacterClassSelectionController.AllOpen)
				{
					wps[i].locked = !SaveGameManager.HasEncounterVariable("Unlock_" + wpn.ID);
				}
				var msg = "[b]" + wpn.WeaponName + "[/b]";
				// A locked weapon with no "_Unlock" key gets no tooltip text assigned.
				if (wps[i].locked)
				{
					string key = wpn.WeaponName + "_Unlock";
					if (Localization.dictionary.ContainsKey(key))
						wps[i].toolTip = msg + "\nUnlock Hint: " + Localization.Get(key);
				}
				else
				{
					
					string key = wpn.WeaponName + "_Description";
					if (Localization.dictionary.ContainsKey(key))
						wps[i].toolTip = msg + "\n" + Localization.Get(key);
					else
						wps[i].toolTip = msg;
				}
			}
			var pos = GetSelectorPos(go);
			ClassSelect.SelectAnItem(wps, 1, pos, delegate(CharacterClassSelectionController.ItemHolder arg1)
			                         {
				SetCharacterWeapon((WeaponManager.Weapon)arg1.obj);
				OpenedMenuOwner = null;
			});
		}
		else
		{

			for (int j = 0; j < SkillSelectors.Length; j++)
			{
				if (SkillSelectors[j].gameObject == go)
				{
					// Any power already held in one of this panel's slots is disabled, including
					// the slot's own, so one power cannot fill two slots. The first three
					// MiscPowers are never locked.
					var pwrs = new CharacterClassSelectionController.ItemHolder[CurrentCharacter.MiscPowers.Length];
					for (int i = 0; i < CurrentCharacter.MiscPowers.Length; i++)
					{
						var pwr = CurrentCharacter.MiscPowers[i];
						pwrs[i].obj = pwr;
						pwrs[i].Icon = pwr.PowerIcon;
						for (int k = 0; k < SelectedPowers.Length; k++)
						{
							if (SelectedPowers[k] == pwr)
							{
								pwrs[i].disabled = true;
								break;
							}
						}
						if (i >= 3 && !pwrs[i].disabled && !CharacterClassSelectionController.AllOpen)
						{
							pwrs[i].locked = !SaveGameManager.HasEncounterVariable("Unlock_" + pwr.ID);
						}
						if (pwrs[i].locked)
						{
							string key = pwr.Name + "_Unlock";
							if (Localization.dictionary.ContainsKey(key))
								pwrs[i].toolTip = "[b]" + pwr.Name + "[/b]\nUnlock Hint: " + Localization.Get(key);
						}
						else
						{
							pwrs[i].toolTip = pwr.GetToolTip();
						}
					}
					var pos = GetSelectorPos(go);
					// Copies j so the callback keeps this slot's index rather than reading the
					// shared loop variable.
					int index = j;
					ClassSelect.SelectAnItem(pwrs, 2, pos, delegate(CharacterClassSelectionController.ItemHolder arg1)
					                         {
						SelectPower(index, (Power)arg1.obj);
						OpenedMenuOwner = null;
					});
					break;
				}
			}
			for (int j = 0; j < TrinketSelectors.Length; j++)
			{
				if (TrinketSelectors[j].gameObject == go)
				{
					// The pool is the class trinkets followed by the neutral ones. Anything held
					// by either panel is disabled, so no trinket appears twice across both
					// players.
					var trinks = TraitManager.Instance.GetTrinkletListForClass(CurrentCharacter.charClassNew);
					var neturalTraits = TraitManager.Instance.NeturalTrinkets;
					var fullList = trinks.Concat(neturalTraits).ToArray();
					var trkss = new CharacterClassSelectionController.ItemHolder[fullList.Length];
					for (int i = 0; i < fullList.Length; i++)
					{
						var trink = fullList[i];
						trkss[i].obj = trink;
						trkss[i].Icon = trink.Icon;
						for (int k = 0; k < SelectedTrinkets.Length; k++)
						{
							if (SelectedTrinkets[k] == trink)
							{
								trkss[i].disabled = true;
								break;
							}
						}
						for (int k = 0; k < OtherPanel.SelectedTrinkets.Length; k++)
						{
							if (OtherPanel.SelectedTrinkets[k] == trink)
							{
								trkss[i].disabled = true;
								break;
							}
						}
						// The first pool entry and the first six neutral trinkets are exempt from
						// locking wherever they sit in the pool; every other entry needs its
						// "Unlock_" plus ID variable.
						if (i > 0
						    && !neturalTraits.Take(6).Contains(trink)
						    && !trkss[i].disabled
						    && !CharacterClassSelectionController.AllOpen)
						{
							trkss[i].locked = !SaveGameManager.HasEncounterVariable("Unlock_" + trink.ID);
						}
						var msg = "[b]" + trink.Name + "[/b]";
						if (trkss[i].locked)
						{
							string key = trink.Name + "_Unlock";
							if (Localization.dictionary.ContainsKey(key))
								trkss[i].toolTip = msg + "\nUnlock Hint: " + Localization.Get(key);
							else
								trkss[i].toolTip = msg;
						}
						else
						{
							trkss[i].toolTip = msg + "\n" + trink.Tooltip;
						}
					}
					var pos = GetSelectorPos(go);
					int index = j;
					ClassSelect.SelectAnItem(trkss, 5, pos, delegate(CharacterClassSelectionController.ItemHolder arg1)
					                         {
						SelectTrinket(index, (TraitManager.Upgrade)arg1.obj);
						OpenedMenuOwner = null;
					});
					break;
				}
			}
		}

	}

	Vector3 GetSelectorPos(GameObject go)
	{
		// Anchors the popup 35 units above the selector, offset 44 units to the left for player 1
		// and to the right for player 2.
		return go.transform.localPosition + new Vector3(IsPlayer1 ? -44 : 44, 35);
	}


	void SetCharacter(AnimatedClassType chrClass)
	{
		// Stats labels are filled in the fixed order Attack, Defense, CritChance, Speed,
		// Initiative, Health, so Stats needs six entries.
		CurrentCharacter = CharacterManager.Instance.GetStatsByClass(chrClass);
		Stats[0].text = CurrentCharacter.Attack.ToString();
		Stats[1].text = CurrentCharacter.Defense.ToString();
		Stats[2].text = CurrentCharacter.CritChance.ToString();
		Stats[3].text = CurrentCharacter.Speed.ToString();
		Stats[4].text = CurrentCharacter.Initiative.ToString();
		Stats[5].text = CurrentCharacter.Health.ToString();
		ClassSelector.transform.GetChild(0).GetComponent<UI2DSprite>().sprite2D =
			GetClassSprite(chrClass);

		// The previous avatar is destroyed before the new class prefab is spawned under
		// CharacterAvatarPos.
		if (avatar != null)
		{
			Destroy(avatar.gameObject);
		}
		avatar = CurrentCharacter.Prefab.Spawn().transform;
		avatar.SetParent(CharacterAvatarPos, false);
		for (int i = 0; i < SkillSelectors.Length; i++)
		{
			// Power slots take the class's first MiscPowers in order, which needs at least as many
			// powers as SkillSelectors.
			SelectPower(i, CurrentCharacter.MiscPowers[i]);
		}
		var trinks = TraitManager.Instance.GetTrinkletListForClass(chrClass);
		var neturalTraits = TraitManager.Instance.NeturalTrinkets;
		// Default trinket order: first class trinket, the first six neutral ones, then any further
		// class or neutral trinket with an unlock variable, minus the partner's picks. For
		// example, if the partner holds the first neutral trinket, the slots get class trinket 0
		// and neutral trinkets 1 and 2.
		var newTraits = trinks.Take(1).Concat(neturalTraits.Take(6)).Concat(
			trinks.Skip(1).Concat(neturalTraits.Skip(6)).Where(x => SaveGameManager.HasEncounterVariable("Unlock_" + x.ID)));
		if (OtherPanel.SelectedTrinkets != null)
		{
			newTraits = newTraits.Except(OtherPanel.SelectedTrinkets);
		}
		// The slot loop below assumes this yields at least as many trinkets as there are
		// TrinketSelectors.
		var realTraits = newTraits.Take(3).ToArray();
		for (int i = 0; i < TrinketSelectors.Length; i++)
		{
			SelectTrinket(i, realTraits[i]);
		}
		SetCharacterWeapon(WeaponManager.Instance.GetWeaponForClass(chrClass, 0));
		if (CurrentCharacter.MovePowers[0].PowerIcon != null)
		{
			MovementSkill.sprite2D = CurrentCharacter.MovePowers[0].PowerIcon;
			MovementSkill.width = (int)CurrentCharacter.MovePowers[0].PowerIcon.rect.width;
			MovementSkill.height = (int)CurrentCharacter.MovePowers[0].PowerIcon.rect.height;
		}
		MovementSkill.GetComponent<ShowTooltip>().Tooltip = CurrentCharacter.MovePowers[0].GetToolTip();
		// Switching class also replaces the name with a new random one.
		RerollName(null);
		if (initDone)
		{
			// Once initialized, the class is saved here, while the calls above have already saved
			// powers, trinkets and weapon.
			SaveGameManager.GlobalPrefs.SetValue((IsPlayer1 ? "1" : "2") + "chrClass", (int)chrClass);
			SaveGameManager.GlobalPrefs.Save();
		}
		foreach (var g in CurrentCharacter.MiscPowers)
		{
			// Resets the upgrade counter on each of the class's MiscPowers after every class
			// change.
			g.currentMiscUpgrade = 0;
		}
	}

	void RerollName(GameObject go)
	{
		// Chooses the male or female name list from isMale. The new name is picked from that list
		// minus this panel's current name and the partner's.
		Google2u.NameListRow newName = NameList.Instance.GetRow(
			CurrentCharacter.isMale ? NameList.rowIds.MaleNames :
				NameList.rowIds.FemaleNames);
		NameEnterLabel.value = newName._Names.Except(new[] { NameEnterLabel.value, OtherPanel.NameEnterLabel.value }).RandomItem();
	}

	void SetCharacterWeapon(WeaponManager.Weapon newWeapon)
	{
		// The chosen weapon's active upgrades are cleared each time it is selected, including
		// during restore.
		newWeapon.CurrentActiveUpgrades.Clear();
		SelectedWeapon = newWeapon;
		CharacterManager.SetCharacterWeapon(avatar, SelectedWeapon, CurrentCharacter.charClassNew);
		WeaponSelector.transform.GetChild(0).GetComponent<UI2DSprite>().sprite2D = SelectedWeapon.WeaponIcon;
		for (int i = 0; i < WeaponSkills.Length; i++)
		{
			var wpSprite = WeaponSkills[i];
			// A missing power icon keeps the old sprite, but the tooltip is always updated.
			// AttackPowers must have at least as many entries as WeaponSkills.
			if (SelectedWeapon.AttackPowers[i].PowerIcon != null)
			{
				wpSprite.sprite2D = SelectedWeapon.AttackPowers[i].PowerIcon;
				wpSprite.width = (int)SelectedWeapon.AttackPowers[i].PowerIcon.rect.width;
				wpSprite.height = (int)SelectedWeapon.AttackPowers[i].PowerIcon.rect.height;
			}
			wpSprite.GetComponent<ShowTooltip>().Tooltip = SelectedWeapon.AttackPowers[i].GetToolTip();
		}
		if (initDone)
		{
			SaveGameManager.GlobalPrefs.SetValue((IsPlayer1 ? "1" : "2") + "chrWeapon", SelectedWeapon.WeaponName);
			SaveGameManager.GlobalPrefs.Save();
		}
	}

	void SelectTrinket(int index, TraitManager.Upgrade Trinket)
	{
		SelectedTrinkets[index] = Trinket;
		SetSelectable(TrinketSelectors[index], Trinket.Icon, "[b]" + Trinket.Name + "[/b]\n" + Trinket.Tooltip);
		if (initDone)
		{
			// Saves the IDs of all trinket slots in slot order, which Start reads back by
			// position.
			SaveGameManager.GlobalPrefs.SetValue((IsPlayer1 ? "1" : "2") + "chrTrinket",
				(SelectedTrinkets.Select(x => x.ID)).ToArray());
			SaveGameManager.GlobalPrefs.Save();
		}
	}

	void SelectPower(int index, Power Power)
	{
		SelectedPowers[index] = Power;
		SetSelectable(SkillSelectors[index], Power.PowerIcon, Power.GetToolTip());
		if (initDone)
		{
			// Saves the IDs of all power slots in slot order, matching how Start restores them by
			// index.
			SaveGameManager.GlobalPrefs.SetValue((IsPlayer1 ? "1" : "2") + "chrPower",
				(SelectedPowers.Select(x => x.ID)).ToArray());
			SaveGameManager.GlobalPrefs.Save();
		}
	}

	void SetSelectable(UI2DSprite Button, Sprite Icon, string Tooltip)
	{
		var s = Button.transform.GetChild(0).GetComponent<UI2DSprite>();
		// A null icon keeps the previous sprite and size, but the tooltip is still replaced.
		if (Icon != null)
		{
			s.sprite2D = Icon;
			s.width = (int)Icon.rect.width;
			s.height = (int)Icon.rect.height;
		}
		Button.GetComponent<ShowTooltip>().Tooltip = Tooltip;
	}

	public Sprite GetClassSprite(AnimatedClassType chr)
	{
		return CharacterManager.Instance.GetStatsByClass(chr).Icon;
	}

}
