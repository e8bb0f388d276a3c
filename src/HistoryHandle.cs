using UnityEngine;

using ZKWCryptoPlayerPrefs;

using AlmeZo.Plugins;

public class HistoryHandle : Singleton<HistoryHandle>
{
	private string FullHistory = string.Empty;

	/// <summary>
	/// The shown copy: the history cut to about its last 2500 characters (FullHistory is the uncut one)
	/// </summary>
	private string partHist = string.Empty;

	public UILabel AllHistory;

	private bool saved;

	void Start()
	{
		// Saved history goes before anything logged ahead of Start.
		FullHistory = SaveGameManager.GetHistory( ) + FullHistory;

		partHist = FullHistory;
		if ( partHist.Length > 3000 )
		{
			// Only the shown copy is cut, from the last newline at or before length minus 2500;
			// e.g. 4000 chars searches back from index 1500. Without one there, it is cut at that index.
			int cut = partHist.LastIndexOf( "\n", partHist.Length - 2500 );
			partHist = partHist.Substring( cut < 0 ? partHist.Length - 2500 : cut );
		}

		AllHistory.text = partHist;
	}

	void Update()
	{
		// The History key shows or hides the log.
		if ( InputControl.GetButtonDown( Controls.buttons.History ) )
			AllHistory.gameObject.SetActive( !AllHistory.gameObject.activeSelf );
	}

	void OnEnable()
	{
		AllHistory.text = partHist;
	}

	void OnDisable()
	{
		AllHistory.text = string.Empty;
	}

	public void AddCombatLog(string Text, bool NewLine = true)
	{
		// Turns literal backslash-n pairs into real line breaks.
		Text = Text.Replace( "\\n", "\n" );
		FullHistory = FullHistory + ( NewLine ? "\n\n" : " " ) + Text;

		//cut it to 3000
		string hist = FullHistory;
		if ( hist.Length > 3000 )
		{
			int cut = hist.LastIndexOf( "\n", hist.Length - 2500 );
			hist = hist.Substring( cut < 0 ? hist.Length - 2500 : cut );
		}

		partHist = hist;

		if( gameObject.activeSelf )
		AllHistory.text = partHist;
	}

	void OnApplicationQuit()
	{
		Save( );
	}

	void OnDestroy()
	{
		// Skips the save when OnApplicationQuit already wrote the history.
		if ( !saved )
		{
			Save( );
		}
	}
	void Save()
	{
		saved = true;

		SaveGameManager.SetHistory( FullHistory );
	}
}
