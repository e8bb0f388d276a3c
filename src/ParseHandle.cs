/*
 * Files an error report as a new Parse row in Errors, tagged with encounter and user.
 */
using UnityEngine;
using Parse;

using AlmeZo.Plugins;

public class ParseHandle : Singleton<ParseHandle>
{
	#region public static functions
	public static void SendError( string Error )
	{
		// Steam name, else the OS user name.
		string usr = SteamHandle.PlayerName ?? System.Environment.UserName;

		ParseObject obj = new ParseObject("Errors");
		obj["EncounterName"] = EncounterManager.Instance.CurrentEncounter.EncounterName;
		obj["User"] = usr;
		obj["Error"] = Error;
		obj.SaveAsync();
	}

	#endregion

}
