/*
 * Holds the game's key bindings as static fields, each registered with InputControl under a
 * display name. The static constructor runs Reset first, so every binding exists with its default,
 * and then runs load, which overrides primary inputs from SaveGameManager.GlobalPrefs. save walks
 * InputControl's key list and writes each primary input as a string. load reads those strings back
 * and turns them into inputs by trying the joystick, mouse and keyboard formats in that order.
 */
using UnityEngine;
using System;

public static class Controls
{
 	/// <summary>
 	/// Power1-3 and Heal1-3 get the same defaults (Alpha1-3) from Reset.
 	/// </summary>
 	public struct Buttons
	{
		public KeyMapping ShipBoost;
		public KeyMapping SkipPhase;
		public KeyMapping History;
		public KeyMapping Power1;
		public KeyMapping Power2;
		public KeyMapping Power3;
		public KeyMapping Heal1;
		public KeyMapping Heal2;
		public KeyMapping Heal3;
		public KeyMapping Heal4;
	}

	public struct Axes
	{
		public Axis vertical;
		public Axis horizontal;
	}

	public static Buttons buttons;
	public static Axes axes;
	
	/// <summary>
	/// Runs once, before the first use of any Controls member.
	/// </summary>
	static Controls()
	{
		Reset();
		load();
	}
	
	public static void Reset ()
	{
		//initialize the buttons
		buttons.ShipBoost = InputControl.setKey("Ship Boost", KeyCode.Space);
		buttons.SkipPhase = InputControl.setKey("Skip Phase", KeyCode.E);
		buttons.History = InputControl.setKey("History", KeyCode.H);
		//initialize the fight skills
		buttons.Power1 = InputControl.setKey("Power 1", KeyCode.Alpha1);
		buttons.Power2 = InputControl.setKey("Power 2", KeyCode.Alpha2);
		buttons.Power3 = InputControl.setKey("Power 3", KeyCode.Alpha3);
		//initialize the heal skills
		buttons.Heal1 = InputControl.setKey("Heal 1", KeyCode.Alpha1);
		buttons.Heal2 = InputControl.setKey("Heal 2", KeyCode.Alpha2);
		buttons.Heal3 = InputControl.setKey("Heal 3", KeyCode.Alpha3);
		buttons.Heal4 = InputControl.setKey("Heal 4", KeyCode.Alpha4);
	}

	/// <summary>
	/// The body is empty, but calling it still triggers the static constructor on first access,
	/// which runs Reset and load.
	/// </summary>
	public static void init()
	{
	}

	public static void save()
	{
		var settings = InputControl.getKeysList();
		
		// Save each possible keybinding
		foreach (var setting in settings)
		{
			// For an entry named "Ship Boost" the key is "Controls.Ship Boost.primary", the same
			// key that load reads.
			SaveGameManager.GlobalPrefs.SetValue("Controls." + setting.name + ".primary", setting.primaryInput.ToString());
		}

		// Written to storage once, after every value is set.
		SaveGameManager.GlobalPrefs.Save();
	}

	// Load key bindings from config, using strings generated from ToString().
	public static void load()
	{
		var settings = InputControl.getKeysList();
		
		// Load each possible keybinding
		foreach (var setting in settings)
		{
			// A missing key yields null, so the default set by Reset stays in place.
			var primary = SaveGameManager.GlobalPrefs.GetValue<string>("Controls." + setting.name + ".primary", null);
			
			if (!string.IsNullOrEmpty(primary))
			{
				setting.primaryInput = customInputFromString(primary);
			}
		}
	}

	// Convert a stored string back into a custom input.
	private static CustomInput customInputFromString(string value)
	{
		// The first parser that returns non-null wins; the result is null only when no format
		// matches.
		CustomInput customInput;
		// Try a Joystick
		customInput = JoystickInput.FromString(value);
		if (customInput != null)
			return customInput;
		// Try a Mouse
		customInput = MouseInput.FromString(value);
		if (customInput != null)
			return customInput;
		// Try a Keyboard
		customInput = KeyboardInput.FromString(value);
		if (customInput != null)
			return customInput;
		return null;
	}
}
