/*
 * Keeps the chosen difficulty as the index of the clicked button, loaded from prefs with default
 * 1. Only the selected button is tinted white; the others get DisabledColor.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

public class DifficultySelection : MonoBehaviour
{
	public UIButton[] Buttons;
	public Color DisabledColor;
	public int currentDif;

	void Start()
	{
		currentDif = SaveGameManager.GlobalPrefs.GetValue<int>("难度", 1);
		for (int i = 0; i < Buttons.Length; i++)
		{
			UIEventListener.Get(Buttons[i].gameObject).onClick += ButtonClicked;
		}
		SetColors();
	}

	void ButtonClicked(GameObject go)
	{
		for (int i = 0; i < Buttons.Length; i++)
		{
			if (go == Buttons[i].gameObject)
			{
				// The choice is not saved here; DoNext in CharacterSelecterStart saves currentDif.
				currentDif = i;
				SetColors();
				return;
			}
		}
	}

	void SetColors()
	{
		for (int i = 0; i < Buttons.Length; i++)
		{
			if (i != currentDif)
			{
				Buttons[i].defaultColor = DisabledColor;
			}
			else
			{
				Buttons[i].defaultColor = Color.white;
			}
		}
	}
}
