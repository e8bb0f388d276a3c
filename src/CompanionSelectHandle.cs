/*
 * Builds a 6 by 6 grid of companion slots and lets the player pick one whose class is unlocked but
 * not yet found. It shows the chosen companion's powers and, on confirm, grants a finding quest
 * for that class. SelectCompanion stores the callback, clears the selection and spawns the grid.
 * Clicks and hovers go through AssignCharacterPowers, which keeps chosenCharacter and
 * ChosenCharacterFrame in step. ChoosePressed hands out the quest, tears down every spawned slot
 * and then runs the callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Parse;

public class CompanionSelectHandle:MonoBehaviour
{
    /// <summary>
    /// Matched inside the names of preset island encounters: an encounter whose name contains this
    /// prefix plus a class name marks that class as found.
    /// </summary>
    const string FindingQuestPre = "Finding";

	public Transform SummonRoot, SelectionItem;

	public Sprite hoverFrame, normalFrame, disabledFrame;
	public Color NormalFrameColor;

	public UI2DSprite[] PowerIcons;
	public GameObject[] PowerTooltipFields;

	public GameObject ChooseButton;

	/// <summary>
	/// Slots spawned for the current opening; ChoosePressed destroys every one of them.
	/// </summary>
	List<Transform> Summoned;

	/// <summary>
	/// Run once, after the panel closes.
	/// </summary>
	Action cb;

	/// <summary>
	/// Companion classes, filled on first use and reused on later openings; slot names hold indices
	/// into this array.
	/// </summary>
	CharacterStatHolder[] companionList;

	CharacterStatHolder chosenCharacter;

	/// <summary>
	/// Frame of the chosen slot, kept on hoverFrame while chosen; the unlocked hover handler leaves
	/// it alone.
	/// </summary>
	GameObject ChosenCharacterFrame;

	void Start()
	{
		UIEventListener.Get(ChooseButton).onClick += ChoosePressed;

		for (int i = 0; i < PowerTooltipFields.Length;i++)
			UIEventListener.Get(PowerTooltipFields[i]).onHover += PowerHover;
	}

	public void SelectCompanion(Action callback)
	{
		gameObject.SetActive(true);
		// Reset on each opening so the list holds only this opening's slots.
		Summoned = new List<Transform>();
        cb = callback;
		chosenCharacter = null;
		AssignCompanions();
	}

	void AssignCompanions()
	{
		var placedFirst = false;

	    // Preset encounters placed on map islands, used below to tell whether a class's finding
	    // quest is already out.
	    var encList = SingletonWithFullInspector<MapGenerator>.Instance
	        .IslandList.Where(x => x.PreSetEncounter != null).Select(x => x.PreSetEncounter)
	        .ToArray();

        if (companionList == null)
		    companionList = SingletonWithFullInspector<EnemyClassHolder>.Instance.EnemyClassList.Where(x => x.isCompanion).ToArray();

		// i is the column and j the row. Slot (i, j) sits at (70i, -70j) and shows
		// companionList[i*6+j], so the list fills columns top to bottom; for example, i = 1 and j
		// = 2 give index 8 at (70, -140). Indices run from 0 to 35, so companionList needs at
		// least 36 entries.
		for (int i = 0; i < 6; i++) 
		{
			for (int j = 0; j < 6; j++) 
			{
				var link = SelectionItem.Spawn();
				link.SetParent(SummonRoot,false);

				link.transform.localPosition = new Vector3(i * 70, j * -70);

				var index = i * 6 + j;
				var comp = companionList[index];
                
                // The name carries the index back to ButtonClicked, which parses it.
                link.name = index.ToString();

                link.GetChild(1).GetComponent<UI2DSprite>().sprite2D = Singleton<EncounterManager>.Instance.GetDialogChoiceIcon(comp.ClassAsString.SplitCamelCase());

                // A class counts as found if the save holds its Companion_ variable or a preset
                // encounter names its finding quest. Found takes precedence over unlocked, so such
                // a slot can't be picked.
                var hasFoundClass = SaveGameManager.HasEncounterVariable("Companion_" + comp.charClassNew.ToStringFast())
                    || encList.Any(x => x.EncounterName.Contains(FindingQuestPre + comp.ClassAsString));

                var hasUnlocked = SaveGameManager.HasEncounterVariable("Unlock_" + comp.ClassAsString);

			    if (hasFoundClass)
			    {
			        // The tooltip says the companion is in the party if any member has that class;
			        // otherwise it shows the CompanionRIP text.
			        if (PartyManager.AllParty.Any(x => x.Stats.charClassNew == comp.charClassNew))
                        link.gameObject.AddComponent<ShowTooltip>().Tooltip = Localization.Format("CompanionInParty", comp.charClassNew.ToStringFast());
                    else
                        link.gameObject.AddComponent<ShowTooltip>().Tooltip = Localization.Format("CompanionRIP", comp.charClassNew.ToStringFast());

                    link.GetComponent<UI2DSprite>().sprite2D = disabledFrame;
                    link.transform.GetChild(0).GetComponent<UI2DSprite>().color = Color.black;
                    link.transform.GetChild(1).GetComponent<UI2DSprite>().color = new Color(0.5f, 0.5f, 0.5f, 0.5f);

                    UIEventListener.Get(link.gameObject).onHover += HandleOnHoverLocked;
                }
			    else if (hasUnlocked)
			    {
					link.gameObject.AddComponent<ShowTooltip>().Tooltip = comp.ClassAsString.SplitCamelCase();
					link.GetComponent<UI2DSprite>().sprite2D = normalFrame;
					link.transform.GetChild(0).GetComponent<UI2DSprite>().color = NormalFrameColor;
					link.transform.GetChild(1).GetComponent<UI2DSprite>().color = Color.white;

					UIEventListener.Get(link.gameObject).onHover += HandleOnHoverUnLocked;
					UIEventListener.Get(link.gameObject).onClick += ButtonClicked;

					// The first unlocked slot, in column order, is preselected so chosenCharacter
					// is set. If none is unlocked, none is chosen.
					if (!placedFirst)
					{
						placedFirst = true;
						AssignCharacterPowers(comp, link.gameObject);
					}
				}
				else
				{
                    // Locked slots show the class name plus a localized hint, looked up by the
                    // class name followed by _Unlock.
                    link.gameObject.AddComponent<ShowTooltip>().Tooltip = comp.ClassAsString.SplitCamelCase() + "\nUnlock Hint: " + Localization.Get(comp.ClassAsString + "_Unlock");
					link.GetComponent<UI2DSprite>().sprite2D = disabledFrame;
					link.transform.GetChild(0).GetComponent<UI2DSprite>().color = Color.black;
					link.transform.GetChild(1).GetComponent<UI2DSprite>().color = new Color(0.5f, 0.5f, 0.5f, 0.5f);

					UIEventListener.Get(link.gameObject).onHover += HandleOnHoverLocked;
				}

				Summoned.Add(link);
			}
		}
	}

	void ButtonClicked(GameObject go)
	{
		// Recovers the companion from the slot name set in AssignCompanions.
		AssignCharacterPowers(companionList[int.Parse(go.name)],go);
	}

	/// <summary>
	/// Moves the highlight: the old frame goes back to normalFrame before the new one gets
	/// hoverFrame. Icon slot 1 takes the first move power, slots 2 to 4 take three misc powers and
	/// slots 5 to 7 take three attack powers, so each list needs at least that many; slot 0 is left
	/// as is.
	/// </summary>
	void AssignCharacterPowers(CharacterStatHolder chr, GameObject frame)
	{
		if (ChosenCharacterFrame != null)
			ChosenCharacterFrame.GetComponent<UI2DSprite>().sprite2D = normalFrame;

		chosenCharacter = chr;
		ChosenCharacterFrame = frame;
		ChosenCharacterFrame.GetComponent<UI2DSprite>().sprite2D = hoverFrame;

		PowerIcons[1].sprite2D = chr.MovePowers[0].PowerIcon;

		for (var i = 0; i < 3; i++)
			PowerIcons[2 + i].sprite2D = chr.MiscPowers[i].PowerIcon;

		for (var i = 0; i < 3; i++)
			PowerIcons[5 + i].sprite2D = chr.AttackPowers[i].PowerIcon;
	}

	void ChoosePressed(GameObject go)
	{
		// With no companion open to pick, the panel closes without a quest.
		if (chosenCharacter != null)
		{
			var cls = chosenCharacter.charClassNew.ToStringFast();
			print("Selected " + cls);

			// The reward name is Quest_Finding followed by the class name.
			Singleton<EncounterManager>.Instance.GetAndGiveReward(new[] { "Quest_Finding" + cls });
		}
        
        gameObject.SetActive(false);
		// Every spawned slot is destroyed so the next SelectCompanion starts from an empty root.
		foreach (var link in Summoned)
			Destroy(link.gameObject);

	    if (cb != null) cb();
	}

	void HandleOnHoverLocked(GameObject go, bool state)
	{
		go.GetComponent<UI2DSprite>().sprite2D = state ? hoverFrame : disabledFrame;
	}

	/// <summary>
	/// The chosen slot keeps its hoverFrame when the pointer leaves it.
	/// </summary>
	void HandleOnHoverUnLocked(GameObject go, bool state)
	{
		if (go == ChosenCharacterFrame)
			return;

		go.GetComponent<UI2DSprite>().sprite2D = state ? hoverFrame : normalFrame;
	}

	void PowerHover(GameObject go, bool state)
	{
		// Leaving a field hides its tooltip; with no companion chosen there are no powers to tell.
		if (!state || chosenCharacter == null)
		{
			MyToolTip.Hide();
			return;
		}

		// The field index picks the text: 0 shows the speed, 1 the move power, 2 to 4 misc powers
		// 0 to 2, and 5 upward attack powers from 0; for example, field 6 shows AttackPowers[1].
		for (var i = 0; i < PowerTooltipFields.Length;i++)
		{
			if(PowerTooltipFields[i] == go)
			{
				MyToolTip.Show("tootlip here",false);

				if(i == 0)
					MyToolTip.Show("Moves " + chosenCharacter.Speed + " hexes.",false);
				else if(i == 1)
					MyToolTip.Show(chosenCharacter.MovePowers[0].GetToolTip(),false);
				else if(i >= 5)
					MyToolTip.Show(chosenCharacter.AttackPowers[i - 5].GetToolTip(),false);
				else
					MyToolTip.Show(chosenCharacter.MiscPowers[i - 2].GetToolTip(),false);
			}
		}
	}
}
