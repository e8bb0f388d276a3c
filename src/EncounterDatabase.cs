/*
 * Loads every story encounter at startup and parses each OPML outline into an Encounter_Holder
 * tree of dialogs and choices. The sources are Steam remote storage or a Documents subfolder,
 * Steam Workshop item folders, and built-in Resources; the results go into the static category
 * lists EncounterData and UnlockData. Parsing runs through shared instance state: CurrentFileName
 * names the file being read, CPEnc is the encounter being built, and choiceLoop and
 * EncounterConnectionsForRep gather cross-references that are resolved only after all outlines are
 * read. Files other than built-in ones also get an EncounterPack in FileSystem; the CheckEncounter
 * family validates these packs so that packs with errors are pulled from the game lists, and
 * SerializeFile writes them back out for export. After the outlines, shortcut and external reward
 * files are read, reputation races are copied along quest links, and each pack's on/off state is
 * kept in global prefs.
 */
using System.Xml;
using System.Xml.Linq;
using DynamicMusic;
using Google2u;
using MyUI;
using Parse;
using Steamworks;
using UnityEngine;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System;
using Object = UnityEngine.Object;

/// <summary>
/// Singleton component whose Awake reads all encounter sources once. Most results are static, so
/// other code reads them without the instance, while FileSystem and the parse state live on the
/// instance and serve the editing, validation and export methods.
/// </summary>
public class EncounterDatabase : SingletonWithFullInspector<EncounterDatabase>
{
	/// <summary>
	/// A category's list is created when the first encounter of that category is added, so a
	/// category with no encounters has no key at all; code that removes by category tests
	/// ContainsKey first.
	/// </summary>
	public static Dictionary<EncounterCategory, List<Encounter_Holder>> EncounterData = null;
	
	public static IEnumerable<Encounter_Holder> AllEncounters
	{
		get
		{
			// A lazy query over both dictionaries. Each enumeration reads the lists as they are at
			// that moment, so packs added or removed later are reflected, and unlock encounters
			// follow the regular ones.
			return EncounterData.SelectMany(X => X.Value).Concat(UnlockData.SelectMany(x => x.Value));
		}
	}

	public const int NUMBEROFENCOUNTERS = 300;//Nothing cares about the number anymore.
	/// <summary>
	/// Receives the encounters of any file whose name contains "Unlock", keyed per category like
	/// EncounterData; the pack add and remove methods choose between the two dictionaries by the
	/// same name test.
	/// </summary>
	public static Dictionary<EncounterCategory, List<Encounter_Holder>> UnlockData;
	
	/// <summary>
	/// Must be set before each call to ParseOmpl, ParseEncounterShortCuts or ParseExternalRewards.
	/// ParseOmpl reads it to decide filler and unlock handling, to key FileSystem, and to build its
	/// error messages.
	/// </summary>
	string CurrentFileName = string.Empty;
	/// <summary>
	/// Reward attributes are split on either a real newline or the escaped newline text. Empty
	/// entries are removed, so "A", newline, newline, "B" yields exactly the two rewards A and B.
	/// </summary>
	string[] Seperators = new [] { "\n", "&#xA;" };

	/// <summary>
	/// These three limits are used only by the length checks in CheckDialog and CheckChoice, which
	/// scale each overlong text to the choice limit: a 300 character top text scores 300 * 100 /
	/// 200 = 150.
	/// </summary>
	const int maxTopLenght = 200;
	const int maxChoiceLenght = 100;
	const int maxEnemyDialogLenght = 120;
	
	/// <summary>
	/// Deferred {Previous_Choices} work, collected by ParseDialog across all files and resolved in
	/// ReadAllEncounters once every outline is read. It is set to null afterwards, so it is usable
	/// only during that load.
	/// </summary>
	List<loopToHande> choiceLoop;

	/// <summary>
	/// Anything other than Calledor counts as filler in ParseOmpl (OnlyOnce is added), keeps its
	/// author text and gets an EncounterPack in FileSystem.
	/// </summary>
	private enum StoryFileType
	{
		Calledor,	//STATIONARY
		User,	//Loaded from User Stories!!!
		UGC,    //We have similar files to User stories we should only accept one not both.
	}

	/// <summary>
	/// One deferred choice copy: dialog receives generated choices that jump to the choices of
	/// Parent_dialog, leaving out Parent_choice when Except_This is set.
	/// </summary>
	private struct loopToHande
	{
		public Dialog_Holder dialog;
		public Dialog_Holder Parent_dialog;
		public Choice_Holder Parent_choice;
		public bool Except_This;
		public string SearchKey;
	}

	/// <summary>
	/// Keyed by file name without extension. The first file of a name to be parsed keeps the key,
	/// and the workshop loop checks it to skip a story already read from user stories.
	/// </summary>
	[HideInInspector]
	public Dictionary<string,EncounterPack> FileSystem = new Dictionary<string,EncounterPack>();

    /// <summary>
    /// Maps a shortcut key to its list of (text, requirement) pairs; when the same key appears in
    /// several shortcut files, their entries are appended in file order.
    /// </summary>
    public static Dictionary<string, List< Pair<string, string>>> EncounterShortcuts;
	public static List<Pair<string, string>> LocalRewardList;
	public static List<Pair<string, string>> GlobalRewardList;
	/// <summary>
	/// Filled by ParseExternalRewards, one entry per child of each external reward file's body.
	/// </summary>
	public static List<ExternalReward> ExternalRewardList;

	/// <summary>
	/// Encounters from built-in resources that reached the game lists; GetQuest searches only these
	/// unless asked to search by author.
	/// </summary>
	List<Encounter_Holder> CalledorEncounters = new List<Encounter_Holder>();
	/// <summary>
	/// Pairs of (encounter, target encounter name), recorded from {Goto_ dialog text and Quest_
	/// rewards. LoadRestAsync uses them to copy the target's reputation races onto the source
	/// encounter, then drops the list.
	/// </summary>
	private List<Pair<Encounter_Holder, string>> EncounterConnectionsForRep;

    //Tools
    public bool ShowFileNames = false;

	/// <summary>
	/// Holds lower-case icon names; when it is null, CheckChoice skips the icon existence check.
	/// </summary>
	private Dictionary<string, Sprite> DialogChoiceDicToControl;

	List<Pair<int, string>> LenghtProblemList;

	/// <summary>
	/// Runs across all files and is not reset in ReadAllEncounters. Each parsed encounter therefore
	/// gets a distinct Index in read order, including encounters later skipped for a bad category
	/// or for having no dialog.
	/// </summary>
	private int EncounterIndex;
	/// <summary>
	/// The encounter currently being parsed or validated. ParseOmpl sets it per outline and
	/// CheckEncounter sets it per encounter; ParseDialog, ParseChoice, CheckCurrentRewardsForTags,
	/// CheckCurrentEncounterForBackgrounds and the error prefixes all act on it.
	/// </summary>
	private Encounter_Holder CPEnc;

	protected override void Awake()
	{
		base.Awake();
		// The reward lists are created before ReadAllEncounters because LoadRestAsync, called at
		// its end, adds to ExternalRewardList.
		LocalRewardList = new List<Pair<string, string>>();
		GlobalRewardList = new List<Pair<string, string>>();
		ExternalRewardList = new List<ExternalReward>();
		ReadAllEncounters();
	}

	/// <summary>
	/// Order matters: user files are parsed first, then workshop files, then built-in resources, so
	/// a user story shadows a workshop story of the same name in FileSystem. Deferred
	/// previous-choice copies are resolved only after all outlines, because the dialogs they point
	/// at may not be complete until then.
	/// </summary>
	private void ReadAllEncounters()
	{
		EncounterConnectionsForRep = new List<Pair<Encounter_Holder, string>>();
        MainEncounterCount = 0;

		choiceLoop = new List<loopToHande>();
		// The numbers are only initial capacities; keys are added as categories appear.
		EncounterData = new Dictionary<EncounterCategory, List<Encounter_Holder>>(14);
		UnlockData = new Dictionary<EncounterCategory, List<Encounter_Holder>>(2);
		EncounterShortcuts = new Dictionary<string, List<Pair<string,string>>>();
		// Built-in stories are loaded now but parsed after the user and workshop files.
		Object[] AllStories = Resources.LoadAll("Encounters");
		int fLen;
		if(SteamHandle.SteamConnected)
		{
			// Files are read as UTF-8, matching how ExportToUserStories writes them.
			for (int i = SteamRemoteStorage.GetFileCount() - 1; i >= 0; --i)
			{
				// Files are walked from the last index down. Only names ending in ".xml" are read,
				// and the four-character extension is cut, so "Pirates.xml" becomes "Pirates".
				string fName = SteamRemoteStorage.GetFileNameAndSize(i, out fLen);
				if(fName.EndsWith(".xml"))
				{
					byte[] UserFileContent = new byte [fLen];
					SteamRemoteStorage.FileRead(fName, UserFileContent, fLen);
					string fullText = System.Text.Encoding.UTF8.GetString(UserFileContent);
					CurrentFileName = fName.Substring(0, fName.Length - 4);
					ParseOmpl(fullText, StoryFileType.User);
				}
			}
		}
		else
		{
			Debug.LogError("We are in steam but we are loading from User Stories!!!");
			// Without Steam, stories come from a folder under the user's Documents folder. If that
			// folder does not exist, it is created and nothing is read on this run.
			string PlugInFolder = GetUserStoriesPath();
			if(!System.IO.Directory.Exists(PlugInFolder))
			{
				System.IO.Directory.CreateDirectory(PlugInFolder);
			}
			else
			{
				// Both .xml and .opml files are read, all .xml ones first.
				var files = new[] { "*.xml", "*.opml" }.SelectMany(i => System.IO.Directory.GetFiles(PlugInFolder, i));
				foreach(string F in files)
				{
                    print("parsing from documents folder " + F);
					// The text after the last path separator and before the last dot is kept, so
					// "C:\Docs\Pirates.xml" gives "Pirates".
					int startindex = F.LastIndexOf(System.IO.Path.DirectorySeparatorChar) + 1;
					CurrentFileName = F.Substring(startindex, F.LastIndexOf('.') - startindex);
					ParseOmpl(System.IO.File.ReadAllText(F), StoryFileType.User);
				}
			}
		}

        // The workshop read is wrapped so that any exception is logged and loading continues with
        // the built-in stories.
        try
        {
            List<string> workshopDirs = SteamHandle.ReadWorkshopItems();
            // Empty folder entries are dropped, and only top-level .xml files inside each item
            // folder are taken.
            IEnumerable<string> workshopFiles = workshopDirs.Where(x => !string.IsNullOrEmpty(x)).SelectMany(x => System.IO.Directory.GetFiles(x, "*.xml"));

            foreach (string F in workshopFiles)
            {
                // The name is the text after the last backslash and before the last dot, so
                // "...\123\Pirates.xml" gives "Pirates", which is then compared with the
                // FileSystem keys.
                int startindex = F.LastIndexOf('\\') + 1;
                CurrentFileName = F.Substring(startindex, F.LastIndexOf('.') - startindex);
                //We should always pick each story only once
                if (FileSystem.ContainsKey(CurrentFileName) == true)
                {
                    print("Reading " + CurrentFileName + " from User stories skipping Steam UGC one");
                }
                else
                {
                    print("Reading " + CurrentFileName + " from Steam UGC");
                    // Workshop files are marked UGC, which ParseOmpl treats like user files:
                    // filler, author kept, and an EncounterPack added.
                    ParseOmpl(System.IO.File.ReadAllText(F), StoryFileType.UGC);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("Reading from steam UGC had an exception " + ex);
        }

		// Resource asset names carry no extension, so each name is used directly, and these files
		// are parsed as built-in Calledor files.
		foreach (Object MyStory in AllStories)
		{
			CurrentFileName = MyStory.name;
			ParseOmpl(MyStory.ToString(), StoryFileType.Calledor);
		}

		// Shared over every deferred copy, so generated tags run "0", "1", "2" and so on across
		// all files; a choice that already has a Tag keeps it.
		int ChoiceIntcrementor = 0;
		// Each deferred dialog has its parsed choices replaced by jump choices. Example: the
		// parent dialog has choice A with no tag and choice B tagged "x", and the item excludes B;
		// A gets tag "0", and the dialog gets one choice with tooltip "{GoTag_0}" and no dialogs.
		foreach (loopToHande item in choiceLoop)
		{
			Choice_Holder[] choices;
			if (item.Except_This)
			{
				// The excluded choice is matched by reference, so only that exact Choice_Holder is
				// left out.
				choices = item.Parent_dialog.Choices.Where(x => x != item.Parent_choice).ToArray();
			}
			else
			{
				choices = item.Parent_dialog.Choices;
			}

			var tagChoices = new Choice_Holder[choices.Length];
			for (int i = 0; i < choices.Length; i++)
			{
				var choice = choices[i];
				if (string.IsNullOrEmpty(choice.Tag))
				{
					// The tag is written back onto the parent's own choice so that the generated
					// "{GoTag_n}" has a target to jump to.
					choice.Tag = (ChoiceIntcrementor++).ToString();
				}
				var c = new Choice_Holder();
				c.ToolTip = "{GoTag_" + choice.Tag + "}";
				c.Dialogs = new Dialog_Holder[0];
				tagChoices[i] = c;
			}

			// Whatever choices ParseDialog set for this dialog are discarded; the new array has
			// one entry per copied choice.
			item.dialog.Choices = tagChoices;
		}

		// Released once resolved, so a ParseDialog call that meets a {Previous_Choices} marker
		// after this point has no list to add to.
		choiceLoop = null;

		AllStories = Resources.LoadAll("EncounterShortcuts");
		foreach (Object item in AllStories)
		{
			CurrentFileName = item.name;
			// ParseEncounterShortCuts yields only at its very end. Under Unity's StartCoroutine
			// the whole body runs before this call returns, so the shortcuts are filled during
			// Awake.
			StartCoroutine(ParseEncounterShortCuts(item.ToString()));
		}

		Object[] All = Resources.LoadAll("ExternalRewards");
		// Each external reward asset is reduced to its name and text before parsing.
		var ExternalRewardData = All.Select(x => new Pair<string, string>(x.name, x.ToString())).ToArray();
		LoadRestAsync(ExternalRewardData);


	}

	/// <summary>
	/// Runs synchronously in the caller. It parses the external reward files, copies reputation
	/// races along the recorded quest links, then applies the pack switches and validation;
	/// validation needs the lists complete, because Quest_ rewards are checked against
	/// AllEncounters.
	/// </summary>
	void LoadRestAsync(Pair<string, string>[] Files)
	{
		for (int i = 0; i < Files.Length; i++)
		{
			CurrentFileName = Files[i].First;
			ParseExternalRewards(Files[i].Second);
		}

		// A lazy query over the Quest and EncNxt lists, re-read on every FirstOrDefault; only
		// encounters in those two categories can be link targets.
		var encList = EncounterData[EncounterCategory.Quest].Concat(EncounterData[EncounterCategory.EncNxt]);
		// Links are processed from the last recorded to the first, one link at a time; a source
		// encounter takes the races its target has at the moment its own link is processed.
		for (int i = EncounterConnectionsForRep.Count - 1; i >= 0; i--)
		{
			var conn = EncounterConnectionsForRep[i];
			var enc = conn.First;
			var questeEnc = encList.FirstOrDefault(x => x.EncounterName == conn.Second);
			// A link to an unknown name, or to a target with no reputation rewards, changes
			// nothing.
			if (questeEnc != null && questeEnc.RaceRewardList != null)
			{
				if (enc.RaceRewardList == null)
				{
					// With no list of its own, the source takes the target's list object itself,
					// not a copy.
					enc.RaceRewardList = questeEnc.RaceRewardList;
				}
				else
				{
					// Union keeps each race once and builds a new list; for example, source {X}
					// and target {X, Y} give {X, Y}.
					enc.RaceRewardList = enc.RaceRewardList.Union(questeEnc.RaceRewardList).ToList();
				}

			}
		}

		// Released after use. ParseDialog and CheckCurrentRewardsForTags add to this list, so they
		// can record links only during ReadAllEncounters.
		EncounterConnectionsForRep = null;

		// Packs the player switched off are pulled from the game lists. Enabled authored packs that
		// lack the DontAddToGame marker are validated, and the whole pack is pulled on any error.
		// The built-in tutorial pack has a null Author and is not validated here.
		foreach (var Pack in FileSystem.Values)
		{
			if (EncounterPackIsInGame(Pack) == false)
			{
				RemoveEncounterPackFromGame(Pack);
			}
			else if (Pack.DontAddSelected == false && Pack.Author != null)
			{
				// Errors are gathered for every encounter of the pack before deciding, so one bad
				// encounter keeps the whole pack out.
				List<string> ErrorList = new List<string>();
				foreach (var enc in Pack.Encounters)
				{
					CheckEncounter(enc, ref ErrorList);
				}

				if (ErrorList.Count != 0)
				{
					Debug.LogError(Pack.FileName + " has error not adding it to the game");
					// Only the game lists change. The pack stays in FileSystem, so it can still be
					// edited and exported.
					RemoveEncounterPackFromGame(Pack);
				}
			}
		}
	}

    /// <summary>
    /// Removes the pack's encounters from whichever dictionary its file name selects. Encounters
    /// that were never added, such as ones skipped at parse time, are passed over.
    /// </summary>
    public void RemoveEncounterPackFromGame(EncounterPack Pack)
    {
        // ParseOmpl puts the encounters of a file named "...Unlock..." in UnlockData.
        var data = Pack.FileName.Contains("Unlock") ? UnlockData : EncounterData;
        foreach (var item in Pack.Encounters)
        {
            // List.Remove returns false for an encounter that is not present. A category that
            // never received an encounter has no key.
            if (data.ContainsKey(item.Encounter_Type))
                data[item.Encounter_Type].Remove(item);
        }
    }

    /// <summary>
    /// Re-adds a pack's encounters to the game lists when it is switched on, following the filing
    /// step of ParseOmpl.
    /// </summary>
    public void AddEncounterPackToGame(EncounterPack Pack)
    {
        // As in ParseOmpl, a DontAddToGame file and the encounters skipped for their category or
        // for having no dialog stay out of the game.
        if (Pack.DontAddSelected)
            return;
        var data = Pack.FileName.Contains("Unlock") ? UnlockData : EncounterData;
        foreach (var item in Pack.Encounters)
        {
            if (item.Dialogs == null || item.Dialogs.Length == 0)
                continue;
            if (data.ContainsKey(item.Encounter_Type) == false)
            {
                data[item.Encounter_Type] = new List<Encounter_Holder>();
            }
            // The Contains test keeps a pack that is enabled twice from appearing twice in a list.
            if (data[item.Encounter_Type].Contains(item) == false)
            {
                data[item.Encounter_Type].Add(item);
            }
        }
    }

    /// <summary>
    /// A stored "ep_" key means the player switched the pack off, so a pack with no key counts as
    /// in game, and new packs start enabled.
    /// </summary>
    public bool EncounterPackIsInGame(EncounterPack Pack)
    {
        // Workshop packs are keyed by their Steam id and local ones by file name; a pack "Pirates"
        // with steamID 0 uses "ep_Pirates".
        var key = "ep_" +  (Pack.steamID == 0 ? Pack.FileName : Pack.steamID.ToString());
        return SaveGameManager.GlobalPrefs.HasKey(key) == false;
    }
    
    /// <summary>
    /// Switching on deletes the key and re-adds the encounters; switching off stores 1 and removes
    /// them. Prefs are saved straight away so the choice persists.
    /// </summary>
    public void SetEncounterPackAvaible(EncounterPack Pack, bool isInGame)
    {
        var key = "ep_" + (Pack.steamID == 0 ? Pack.FileName : Pack.steamID.ToString());

        if (isInGame)
        {
            SaveGameManager.GlobalPrefs.DeleteKey(key);
            AddEncounterPackToGame(Pack);
        }
        else
        {
            SaveGameManager.GlobalPrefs.SetValue(key, 1);
            RemoveEncounterPackFromGame(Pack);
        }

        SaveGameManager.GlobalPrefs.Save();
    }

    /// <summary>
    /// Gates the length checks in CheckDialog and CheckChoice. As written it returns false, so
    /// those checks do not run and LenghtProblemList is not touched.
    /// </summary>
    bool ComplainAboutLenghtIssues
    {
        get
        {
            return false;
        }
    }

    /// <summary>
    /// Reads one shortcut file. Each child of the first body element that has children and a
    /// Shortcut attribute becomes a key, and each of its children with non-blank text becomes a
    /// (text, Requirement) pair; Requirement is an empty string when absent.
    /// </summary>
    IEnumerator ParseEncounterShortCuts(string fulltext)
    {
        XmlDocument doc = new XmlDocument();
        doc.LoadXml(fulltext);
        XmlNodeList body = doc.GetElementsByTagName("body");
        foreach (XmlNode shortCut in body[0].ChildNodes)
        {
            if (shortCut.ChildNodes.Count == 0)
                continue;
            XmlNode ShortCutItem = shortCut.Attributes.GetNamedItem("Shortcut");
            if (ShortCutItem == null)
                continue;
            string key = ShortCutItem.Value.Trim();
            List<Pair<string, string>> values = new List<Pair<string, string>>(shortCut.ChildNodes.Count);
            foreach (XmlNode item in shortCut.ChildNodes)
            {
                string shortText = GetAttributeValue(item, "text").Trim();
                if (string.IsNullOrEmpty(shortText))
                    continue;
                string req = GetAttributeValue(item, "Requirement");
                values.Add(new Pair<string, string>(shortText, req));
            }

            // values is created above and is never null here, so this test catches a shortcut
            // whose entries all had blank text; it is logged and not stored.
            if (values == null || values.Count == 0)
            {
                Debug.LogError("Shortcut does not have value " + key);
                continue;
            }

            if (EncounterShortcuts.ContainsKey(key))
            {
                EncounterShortcuts[key].AddRange(values);
            }
            else
            {
                EncounterShortcuts.Add(key, values);
            }
        }

        // The only yield, placed at the end, so the body has finished before the first step
        // returns.
        yield break;
    }

	/// <summary>
	/// Each child of the body becomes an ExternalReward. The "text" attribute gives
	/// whitespace-split requirements, "Reward" gives rewards split on Seperators, and
	/// ActivateEachTime is set only for the exact value "checked".
	/// </summary>
	void ParseExternalRewards(string fulltext)
	{
		XmlDocument doc = new XmlDocument();
		doc.LoadXml(fulltext);
		XmlNodeList body = doc.GetElementsByTagName("body");
		foreach (XmlNode item in body[0].ChildNodes)
		{
			var data = new ExternalReward();
			// String.Split with no arguments splits on any whitespace and keeps empty entries, so
			// "a  b" gives "a", "", "b"; CheckRequirementsForError skips the empty ones.
			data.Requirements = GetAttributeValue(item, "text").Split();
			data.Rewards = GetAttributeValue(item, "Reward").Split(Seperators, StringSplitOptions.RemoveEmptyEntries);
			data.ActivateEachTime = GetAttributeValue(item, "ActivateEachTime") == "checked";
			ExternalRewardList.Add(data);
		}
	}

	/// <summary>
	/// Parses one outline into encounters. The opml element must hold head and body: head gives the
	/// author, steamID, Title, Description and the DontAddToGame marker, and each child of body is
	/// one encounter whose children are its top-level dialogs.
	/// </summary>
	void ParseOmpl(string text, StoryFileType SFiletype)
	{
		// Every non-built-in file counts as filler, as do built-in files whose name starts with
		// "Filler"; filler encounters get OnlyOnce added below.
		bool isFiller = CurrentFileName.StartsWith("Filler", true) || SFiletype != StoryFileType.Calledor;
		bool isUnlock = CurrentFileName.Contains("Unlock");
		XmlDocument doc = new XmlDocument();
		// With no resolver, DTDs and external entities referenced by the text are not fetched
		// while loading.
		doc.XmlResolver = null;
		try
		{
			doc.LoadXml(text);
		}
		catch (Exception ex)
		{
			Debug.LogError("There was a problem loading file " + CurrentFileName + " type is " + SFiletype + " exception is : " + ex.ToString());
			return;
		}
		XmlElement root = doc["opml"];
		// A well-formed file that lacks the opml root, its head or its body is skipped the same way.
		if (root == null || root["head"] == null || root["body"] == null)
		{
			Debug.LogError("There was a problem loading file " + CurrentFileName + " type is " + SFiletype + " it has no opml, head or body element");
			return;
		}
		XmlElement head = root["head"];
		XmlElement author = head["author"];
		// Author stays null for built-in files even when they have an author element. A null
		// Author is what later code uses to tell built-in content apart, e.g. the inhabitant
		// renames in ParseDialog and the pack validation in LoadRestAsync.
		string authorStr = null;
		if (author != null && SFiletype != StoryFileType.Calledor)
		{
			authorStr = author.InnerText;
		}

		// The marker only needs to exist; its content is ignored.
		var dontAddToGame = head["DontAddToGame"] != null;
		if (dontAddToGame)
		{
			print("Not adding the encounter to game " + CurrentFileName);
		}
		List<Encounter_Holder> localEncounterList = new List<Encounter_Holder>();
		// Every non-built-in file gets a pack, and so does the built-in StoryMakerTutorial, whose
		// Author stays null.
		if (SFiletype != StoryFileType.Calledor || CurrentFileName == "StoryMakerTutorial")
		{
			var pack = new EncounterPack();
			pack.Author = authorStr;
			var node = head["steamID"];
			if (node != null)
			{
				// A steamID that fails to parse leaves 0, so the pack is keyed by file name in the
				// enable switch.
				ulong.TryParse(node.InnerText, out pack.steamID);
			}
			node = head["Title"];
			if (node != null)
			{
				pack.Title = node.InnerText;
			}
			node = head["Description"];
			if (node != null)
			{
				pack.Description = node.InnerText;
			}
			pack.DontAddSelected = dontAddToGame;
			// The pack holds the same list object that is filled below, so its Encounters grow as
			// the body is parsed.
			pack.Encounters = localEncounterList;
			pack.FileName = CurrentFileName;
			// On a duplicate name the pack is not stored, but the encounters below are still
			// parsed and filed into the game lists.
			if (FileSystem.ContainsKey(CurrentFileName))
				Debug.LogError("A file of the same name is loaded again.");
			else
				FileSystem.Add(CurrentFileName, pack);
		}

		XmlElement body = root["body"];
		foreach (XmlNode item in body.ChildNodes)
		{
			CPEnc = new Encounter_Holder();
			// Added to the pack's list before any check, so a pack also lists encounters skipped
			// below for a missing or bad category or for having no dialog; those encounters get
			// none of the later fields.
			localEncounterList.Add(CPEnc);
			CPEnc.Author = authorStr;
			// CPEnc is set before the dialogs are parsed because ParseDialog and its helpers act
			// on it.
			CPEnc.Index = EncounterIndex++;
			XmlNode encoutertext = item.Attributes.GetNamedItem("text");
			CPEnc.EncounterName = encoutertext.Value.Trim();
			XmlNode category = item.Attributes.GetNamedItem("Category");
			XmlNode encrequirement = item.Attributes.GetNamedItem("Requirement");
			XmlNode EncounterChance = item.Attributes.GetNamedItem("column");
			
			// The chance comes from the "column" attribute. When it is absent, EncounterChance
			// keeps its initial value; when it is present but not a whole number, TryParse fails
			// and 100 is used.
			if (EncounterChance != null && Int32.TryParse(EncounterChance.Value, out CPEnc.EncounterChance) == false)
			{
				CPEnc.EncounterChance = 100;
			}

			if (category == null)
			{
				Debug.LogError(GetFullDebugPath(CPEnc) + " Encounter has no Category " + item.OuterXml + " file :" + text);
				continue;
			}

			var type = EncounterCategory.Insta_Combat;
			// A category name outside EncounterCategory is logged, and the encounter is skipped.
			if (Enum<EncounterCategory>.TryParse(category.Value, out type) == false)
			{
				Debug.LogError(GetFullDebugPath(CPEnc) + " Catagory not recognised! " + category.Value + " - from : " + item.OuterXml);
				continue;
			}
			// Razed_Dialog encounters are filed as Razed_Battle.
			if (type == EncounterCategory.Razed_Dialog)
			{
				type = EncounterCategory.Razed_Battle;
			}
			
			CPEnc.Encounter_Type = type;

			if (encrequirement != null)
			{
				CPEnc.Requirements = encrequirement.Value.Split();
			}
			else
			{
				CPEnc.Requirements = new string[0];
			}

			// Filler encounters get OnlyOnce appended unless it is already present.
			if (isFiller == true)
			{
				if (!CPEnc.Requirements.Any(x => x == "OnlyOnce"))
				{
					CPEnc.Requirements = CPEnc.Requirements.Concat("OnlyOnce").ToArray();
				}
			}

			// One top-level dialog per child of the outline node, in document order.
			CPEnc.Dialogs = new Dialog_Holder[item.ChildNodes.Count];
			for (int j = 0; j < item.ChildNodes.Count; j++)
			{
				var child = item.ChildNodes[j];
				var dia = ParseDialog(child);
				CPEnc.Dialogs[j] = dia;

				// A top-level dialog with a non-zero chance and no setting is given RandomSetting,
				// except in EncNxt. This runs before the background check below, which turns
				// RandomSetting into a ship setting for ship categories.
				if (dia.Setting == IslandSettings.DontChange && dia.Chance != 0 && CPEnc.Encounter_Type != EncounterCategory.EncNxt)
				{
					dia.Setting = IslandSettings.RandomSetting;
				}
			}

			// An outline with no children is logged and left out of the game lists, though it
			// stays in the pack.
			if (CPEnc.Dialogs.Length == 0)
			{
				var errorstr = "Encounter has zero dialog " + CPEnc.EncounterName + " file: " + CurrentFileName + " type is " + SFiletype;
				Debug.LogError(errorstr);
				continue;
			}

			// Uses the category as parsed, before the Insta, Short and Long categories are folded
			// into Encounter below.
			CheckCurrentEncounterForBackgrounds();

			// The nine Insta, Short and Long categories and the enum's zero value are all filed as
			// Encounter. Each is counted in MainEncounterCount, including those in a DontAddToGame
			// file.
			if (type == EncounterCategory.Insta_Combat || type == EncounterCategory.Insta_Lore || type == EncounterCategory.Insta_Resource
				|| type == EncounterCategory.Short_Combat || type == EncounterCategory.Short_Lore || type == EncounterCategory.Short_Resource
				|| type == EncounterCategory.Long_Combat || type == EncounterCategory.Long_Lore || type == EncounterCategory.Long_Resource
				|| type == 0)
			{
				CPEnc.Encounter_Type = EncounterCategory.Encounter;
				type = EncounterCategory.Encounter;
                MainEncounterCount += 1;
            }

			// A DontAddToGame file is parsed in full and kept in its pack, but none of its
			// encounters reach the game lists.
			if (dontAddToGame)
				continue;

			var data = EncounterData;
			// Every encounter of an "Unlock" file goes to UnlockData, whatever its category.
			if (isUnlock)
				data = UnlockData;
			if (data.ContainsKey(type) == false)
			{
				data[type] = new List<Encounter_Holder>();
			}
			data[type].Add(CPEnc);

			// Only built-in encounters are searchable through GetQuest without an author.
			if (SFiletype == StoryFileType.Calledor)
			{
				CalledorEncounters.Add(CPEnc);
			}
		}
	}

	/// <summary>
	/// Gives ship categories their ship backdrop. For each listed category, top-level dialogs still
	/// set to RandomSetting take the matching ship setting, and explicit settings are left alone.
	/// </summary>
	private void CheckCurrentEncounterForBackgrounds()
	{
		if (CPEnc.Encounter_Type == EncounterCategory.Adventure_Ship
			|| CPEnc.Encounter_Type == EncounterCategory.Companion_Ship)
		{
			SetSettingToFirstLevel(IslandSettings.ShipAdventure);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Dwarf_Ship)
		{
			SetSettingToFirstLevel(IslandSettings.ShipDwarf);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Elf_Ship)
		{
			SetSettingToFirstLevel(IslandSettings.ShipElf);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Forsaken_Ship)
		{
			SetSettingToFirstLevel(IslandSettings.ShipForsaken);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Goblin_Ship)
		{
			SetSettingToFirstLevel(IslandSettings.ShipGoblin);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Hollow_Ship)
		{
			SetSettingToFirstLevel(IslandSettings.ShipHollow);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Orc_Ship)
		{
			SetSettingToFirstLevel(IslandSettings.ShipOrc);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Everguard_Ship)
		{
			SetSettingToFirstLevel(IslandSettings.ShipEverguard);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Pirate_Ship)
		{
			SetSettingToFirstLevel(IslandSettings.ShipPirate);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Vorn_Ship ||
				CPEnc.Encounter_Type == EncounterCategory.Jarl_Ship || CPEnc.Encounter_Type == EncounterCategory.King_Ship)
		{
			// These three categories share the ShipVorn backdrop.
			SetSettingToFirstLevel(IslandSettings.ShipVorn);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Boat)
		{
			SetSettingToFirstLevel(IslandSettings.BoatGeneral);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Guild_Ship_Cleric)
		{
			SetSettingToFirstLevel(IslandSettings.ShipGuildCleric);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Guild_Ship_Druid)
		{
			SetSettingToFirstLevel(IslandSettings.ShipGuildDruid);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Guild_Ship_Fighter)
		{
			SetSettingToFirstLevel(IslandSettings.ShipGuildFighter);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Guild_Ship_Guardian)
		{
			SetSettingToFirstLevel(IslandSettings.ShipGuildGuardian);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Guild_Ship_Monk)
		{
			SetSettingToFirstLevel(IslandSettings.ShipGuildMonk);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Guild_Ship_Ranger)
		{
			SetSettingToFirstLevel(IslandSettings.ShipGuildRanger);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Guild_Ship_Rogue)
		{
			SetSettingToFirstLevel(IslandSettings.ShipGuildRogue);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Guild_Ship_Warlord)
		{
			SetSettingToFirstLevel(IslandSettings.ShipGuildWarlord);
		}
		else if (CPEnc.Encounter_Type == EncounterCategory.Guild_Ship_Wizard)
		{
			SetSettingToFirstLevel(IslandSettings.ShipGuildWizard);
		}
	}

	/// <summary>
	/// Only the encounter's top-level dialogs are changed; dialogs nested under choices keep their
	/// settings.
	/// </summary>
	private void SetSettingToFirstLevel(IslandSettings setting)
	{
		foreach (var dialogHolder in CPEnc.Dialogs)
		{
			if (dialogHolder.Setting == IslandSettings.RandomSetting)
			{
				dialogHolder.Setting = setting;
			}
		}
	}

	/// <summary>
	/// Builds one dialog and, through ParseChoice, its whole subtree. ParentDialog is the dialog
	/// owning the choice this dialog hangs from (null at top level), and ParentChoice is that
	/// choice; both are needed to resolve {Previous_Choices} markers.
	/// </summary>
	Dialog_Holder ParseDialog(XmlNode xml, Dialog_Holder ParentDialog = null, Choice_Holder ParentChoice = null)
	{
		Dialog_Holder d = new Dialog_Holder();
		d.Parent_dialog = ParentDialog;
		d.MainText = GetAttributeValue(xml, "text");
		d.Tag = GetAttributeValue(xml, "Tag");
		// A leading tag marker overrides the Tag attribute, so "{Tag_gate}Open it" gives Tag
		// "gate" and MainText "Open it".
		if (d.MainText.StartsWith("{Tag_", true))
		{
			var closingMarkIndex = d.MainText.IndexOf('}');
			d.Tag = d.MainText.Substring(5, closingMarkIndex - 5);
			d.MainText = d.MainText.Substring(closingMarkIndex + 1);
		}
		else if (d.MainText.StartsWith("{Goto_", true))
		{
			var closeMarkIndex = d.MainText.IndexOf('}');
			// "{Goto_Harbor}" gives "Harbor", recorded as a link from this encounter so
			// LoadRestAsync copies Harbor's reputation races; the marker stays in MainText.
			var srcTag = d.MainText.Substring(6, closeMarkIndex - 6);
			EncounterConnectionsForRep.Add(new Pair<Encounter_Holder, string>(CPEnc, srcTag));
		}
		string Isettingstr = GetAttributeValue(xml, "Setting");
		// An absent or empty Setting means DontChange; an unrecognised one is logged, and the
		// setting is left as TryParse produced it.
		if (Isettingstr == string.Empty)
		{
			d.Setting = IslandSettings.DontChange;
		}
		else if (Enum<IslandSettings>.TryParse(Isettingstr, out d.Setting) == false)
		{
			Debug.LogError(GetFullDebugPath(CPEnc) + " Dialog setting is wrong! " + Isettingstr + " - " + xml.OuterXml);
		}

		d.Inhabitant = GetAttributeValue(xml, "Inhabitant");

		// For authored encounters only, several inhabitant names are rewritten, e.g. NPCElfQueen
		// becomes ElfQueen_n and OBJRune1 becomes OBJRuneStone1; built-in text is taken as
		// written.
		if (CPEnc.Author != null)
		{
			d.Inhabitant = d.Inhabitant.Replace("NPCHollowAlpha", "HollowAlpha_n")
				.Replace("NPCElfQueen", "ElfQueen_n").Replace("NPCForsakenRedeemer", "ForsakenRedeemer_n")
				.Replace("NPCDwarfTradelord", "DwarfTradelord_n").Replace("NPCOrcWarchief", "OrcWarchief_n")
				.Replace("NPCGoblinFreeman", "GoblinFreeman_n").Replace("OBJRune1", "OBJRuneStone1")
				.Replace("OBJRune2", "OBJRuneStone2").Replace("OBJRune3", "OBJRuneStone3");
		}

		XmlNode Reward = xml.Attributes.GetNamedItem("Reward");

		if (Reward != null)
		{
			d.Rewards = Reward.Value.Split(Seperators, StringSplitOptions.RemoveEmptyEntries);
		}
		else
		{
			d.Rewards = new string[0];
		}

		// A chance that fails to parse becomes 0 through TryParse, and an absent one keeps its
		// initial value.
		XmlNode ChanceNode = xml.Attributes.GetNamedItem("column");

		if (ChanceNode != null)
		{
			Int32.TryParse(ChanceNode.Value, out d.Chance);
		}

		XmlNode prereqNode = xml.Attributes.GetNamedItem("Requirement");

		if (prereqNode != null)
		{
			d.Requirements = prereqNode.Value.Split();
		}
		else
		{
			d.Requirements = new string[0];
		}

		// Only the first child's text decides the form: either a previous-choices marker or,
		// otherwise, a list in which every child is a normal choice. With a marker, the other
		// children are not parsed.
		if (xml.ChildNodes.Count != 0)
		{
			string val = GetAttributeValue(xml.ChildNodes[0], "text");
			// The Except_This form is tested first because its text also starts with
			// "{Previous_Choices".
			if (val.StartsWith("{Previous_Choices_Except_This", true))
			{
				if (ParentDialog == null)
				{
					Debug.LogError(GetFullDebugPath(CPEnc) + " {Previous_Choices_Except_This} called for root ! " + xml.OuterXml);
					return d;
				}

				// Braces are trimmed and the rest split on '_'. "{Previous_Choices_Except_This}"
				// gives four parts and copies the parent's choices minus the one that led here; a
				// fifth, numeric part walks that many levels up.
				string[] data = val.Trim(new char[] { '{', '}' }).Split(new char[] { '_' });
				if (data.Length == 4)
				{
					choiceLoop.Add(new loopToHande()
					{
						dialog = d,
						Parent_choice = ParentChoice,
						Parent_dialog = ParentDialog,
						Except_This = true,
					});
				}
				else
				{
					if (data.Length == 5)
					{
						int step = 0;
						if (Int32.TryParse(data[4], out step))
						{
							Dialog_Holder Parent = ParentDialog;
							Choice_Holder Choice = ParentChoice;
							// A step of n walks n - 1 levels. Step 2 moves once, to the
							// grandparent dialog, and looks for its choice whose dialogs hold the
							// old parent; step 1 or less does not move.
							for (int i = 1; i < step; i++)
							{
								Dialog_Holder child = Parent;
								Parent = Parent.Parent_dialog;
								// The choice and dialog arrays of ancestors are filled slot by
								// slot as each call returns, so slots still being built are null
								// here, and the null checks pass over them.
								foreach (var item in Parent.Choices)
								{
									if (item != null && item.Dialogs != null && item.Dialogs.Contains(child))
									{
										Choice = item;
									}
								}
							}
							choiceLoop.Add(new loopToHande()
							{
								dialog = d,
								Parent_choice = Choice,
								Parent_dialog = Parent,
								Except_This = true,
							});
						}
						else
						{
							Debug.LogError(GetFullDebugPath(CPEnc) + " Previous_Choices_Except_This was called wrong! " + val + " --- " + xml.OuterXml);
						}
					}
					else
					{
						Debug.LogError(GetFullDebugPath(CPEnc) + " Previous_Choices_Except_This was called wrong! " + val + " --- " + xml.OuterXml);
					}
				}
			}
			else
			{
				if (val.StartsWith("{Previous_Choices", true))
				{
					// "{Previous_Choices}" copies the parent's choices. "{Previous_Choices_2}"
					// splits into three parts, sets back to 2 and copies the grandparent's
					// choices. A non-numeric third part makes TryParse set back to 0, which walks
					// no levels, the same as 1.
					int back = 1;
					string[] data = val.Trim(new char[] { '{', '}' }).Split(new char[] { '_' });
					if (data.Length >= 3)
					{
						Int32.TryParse(data[2], out back);
					}

					if (ParentDialog == null)
					{
						Debug.LogError(GetFullDebugPath(CPEnc) + " {Previous_Choices} called for root ! " + xml.OuterXml);
						return d;
					}

					var Parent = ParentDialog;
					for (int i = 1; i < back; i++)
					{
						Parent = Parent.Parent_dialog;
					}
					choiceLoop.Add(new loopToHande()
					{
						dialog = d,
						Parent_dialog = Parent,
						Except_This = false,
					});
				}
				else
				{
					// Normal form: each child node is a choice owned by this dialog.
					d.Choices = new Choice_Holder[xml.ChildNodes.Count];
					for (int j = 0; j < xml.ChildNodes.Count; j++)
					{
						var child = xml.ChildNodes[j];
						d.Choices[j] = ParseChoice(child, d);
					}
				}
			}
			// A dialog's Reputation and Quest rewards are registered only when it has children; a
			// leaf dialog's rewards are not scanned here.
			CheckCurrentRewardsForTags(d.Rewards);
		}

		return d;
	}

	/// <summary>
	/// Builds one choice and its child dialogs. Each child dialog is parsed with this choice's
	/// owner as its ParentDialog and the choice itself as ParentChoice.
	/// </summary>
	Choice_Holder ParseChoice(XmlNode xml, Dialog_Holder ParentDialog)
	{
		Choice_Holder c = new Choice_Holder();

		c.ToolTip = GetAttributeValue(xml, "text");

		XmlNode Reward = xml.Attributes.GetNamedItem("Reward");

		if (Reward != null)
		{
			c.Rewards = Reward.Value.Split(Seperators, StringSplitOptions.RemoveEmptyEntries);
		}
		else
		{
			c.Rewards = new string[0];
		}

		c.Tag = GetAttributeValue(xml, "Tag");
		string typestr = GetAttributeValue(xml, "ChoiceType");
		// "Continue Sail" is accepted as another spelling of Sail.
		if (typestr == "Continue Sail")
		{
			typestr = "Sail";
		}

		var Ctype = ChoiceTypes.Sail;
		// An unrecognised type is logged, and c.type is whatever TryParse left.
		if (Enum<ChoiceTypes>.TryParse(typestr, out Ctype) == false)
		{
			Debug.LogError(GetFullDebugPath(CPEnc) + " ChoiceTypes not recognised! " + typestr + " - from : " + xml.InnerText + " --- " + xml.OuterXml);
		}

		c.type = Ctype;

		// Sail choices get the "Set Sail" icon; the Bubble attribute is read only for other types.
		if (c.type == ChoiceTypes.Sail)
		{
			c.IconName = "Set Sail";
		}
		else
		{
			c.IconName = GetAttributeValue(xml, "Bubble");
		}

		XmlNode prereqNode = xml.Attributes.GetNamedItem("Requirement");
		if (prereqNode != null)
		{
			c.Requirements = prereqNode.Value.Split();
		}
		else
		{
			c.Requirements = new string[0];
		}

		c.Dialogs = new Dialog_Holder[xml.ChildNodes.Count];
		for (int i = 0; i < xml.ChildNodes.Count; i++)
		{
			var child = xml.ChildNodes[i];
			c.Dialogs[i] = ParseDialog(child, ParentDialog, c);
		}
		// A childless choice is an error unless it is Sail or GameEnd, or its text starts with
		// "{GoTag", the form of the generated jump choices.
		if (c.Dialogs.Length == 0 && Ctype != ChoiceTypes.Sail
			&& Ctype != ChoiceTypes.GameEnd && c.ToolTip.StartsWith("{GoTag") == false)
		{
			Debug.LogError(GetFullDebugPath(CPEnc) + " :Non sail choice has no dialog inside! " + xml.OuterXml);
		}

		CheckCurrentRewardsForTags(c.Rewards);

		return c;
	}

	/// <summary>
	/// Scans one reward list for two forms and records them on CPEnc.
	/// Reputation_&lt;race&gt;_&lt;size&gt; adds the race to RaceRewardList once, and
	/// Quest_&lt;name&gt; records a link for LoadRestAsync.
	/// </summary>
	void CheckCurrentRewardsForTags(string[] rewardList)
	{
		if (rewardList.Length == 0)
		{
			return;
		}

		foreach (var reward in rewardList)
		{
			if (reward.StartsWith("Reputation_", true))
			{
				var repTokens = reward.Split("_");
				var raceStr = repTokens[1];
				Race race = Race.Human;
				if (Enum<Race>.TryParse(raceStr, out race))
				{
					if (CPEnc.RaceRewardList == null)
					{
						CPEnc.RaceRewardList = new List<Race>();
					}
					if (CPEnc.RaceRewardList.Contains(race) == false)
					{
						CPEnc.RaceRewardList.Add(race);
					}

					// The size must be S, M or L in either case, so "Reputation_Human_m" passes; a
					// missing third part is treated as empty and logged.
					var deltaStr = repTokens.Length > 2 ? repTokens[2] : string.Empty;
					if (deltaStr.Equals("s", StringComparison.OrdinalIgnoreCase) == false
						&& deltaStr.Equals("m", StringComparison.OrdinalIgnoreCase) == false
						&& deltaStr.Equals("l", StringComparison.OrdinalIgnoreCase) == false)
					{
						Debug.LogError(GetFullDebugPath(CPEnc) + " must have S, M or L: " + reward);
					}
				}
				else
				{
					Debug.LogError(GetFullDebugPath(CPEnc) + " Race wrong: " + reward);
				}
			}
			else if (reward.StartsWith("Quest_", true))
			{
				// "Quest_ Harbor" gives "Harbor", because the name is trimmed after the
				// six-character prefix.
				string encName = reward.Substring(6).Trim();
				EncounterConnectionsForRep.Add(new Pair<Encounter_Holder, string>(CPEnc, encName));
			}
		}
	}

	/// <summary>
	/// Without UseAuthor, only built-in encounters are searched. With it, the search uses the pack
	/// that has the current encounter's author and contains that encounter; if no pack matches, an
	/// error is logged and null returned.
	/// </summary>
	public Encounter_Holder GetQuest(string questName, bool UseAuthor = false)
	{
		if (UseAuthor == false)
		{
			return CalledorEncounters.FirstOrDefault(x => x.EncounterName == questName);
		}

		string author = null;
		if (Singleton<EncounterManager>.Instance.CurrentEncounter != null)
		{
			author = Singleton<EncounterManager>.Instance.CurrentEncounter.Author;
		}
		var data = FileSystem.Values.FirstOrDefault(x => x.Author == author && x.Encounters.Contains(Singleton<EncounterManager>.Instance.CurrentEncounter));
		if (data == null)
		{
			Debug.LogError("a file from the author " + author + " not found");
			return null;
		}

		return data.Encounters.FirstOrDefault(x => x.EncounterName == questName);
	}

	string GetAttributeValue(XmlNode node, string attributeName)
	{
		// An absent attribute gives an empty string rather than null, which callers rely on for
		// their StartsWith calls and comparisons.
		var namedItem = node.Attributes.GetNamedItem(attributeName);
		if (namedItem != null)
		{
			// In text attributes the single ellipsis character is replaced by three dots, so
			// "Wait…" reads as "Wait...".
			if (attributeName == "text")
				return namedItem.Value.Replace("…", "...");
			return namedItem.Value;
		}
		else
		{
			return string.Empty;
		}
	}

	/// <summary>
	/// Splits a number built by GetEncounterTypeNumber back into its five flags, testing the
	/// weights 16, 8, 4, 2 and 1 in turn by integer division. For 13: 13/16 = 0, no Food; 13/8 = 1,
	/// Dust, leaving 5; 5/4 = 1, Frag, leaving 1; 1/2 = 0, no Rep; 1 gives Fight. For 32 no
	/// quotient equals 1, so all flags come back false.
	/// </summary>
	public static void ParseEncounterTypeNumber(int number, out bool Fight, out bool Rep, out bool Frag, out bool Dust, out bool Food)
	{
		if (number / 16 == 1)
		{
			Food = true;
			number -= 16;
		}
		else
		{
			Food = false;
		}

		if (number / 8 == 1)
		{
			Dust = true;
			number -= 8;
		}
		else
		{
			Dust = false;
		}

		if (number / 4 == 1)
		{
			Frag = true;
			number -= 4;
		}
		else
		{
			Frag = false;
		}

		if (number / 2 == 1)
		{
			Rep = true;
			number -= 2;
		}
		else
		{
			Rep = false;
		}

		if (number == 1)
		{
			Fight = true;
			number -= 16;
		}
		else
		{
			Fight = false;
		}

	}

	/// <summary>
	/// Each flag adds its weight of 1, 2, 4, 8 or 16, so Fight with Dust gives 9 and all five give
	/// 31.
	/// </summary>
	public static int GetEncounterTypeNumber(bool Fight, bool Rep, bool Frag, bool Dust, bool Food)
	{
		int ret = 0;
		if (Fight)
		{
			ret += 1;
		}

		if (Rep)
		{
			ret += 2;
		}

		if (Frag)
		{
			ret += 4;
		}

		if (Dust)
		{
			ret += 8;
		}

		if (Food)
		{
			ret += 16;
		}

		return ret;
	}
	
	/// <summary>
	/// Validates every encounter in the game lists and logs each error with its encounter's path.
	/// The prefix names the right encounter because CheckEncounter sets CPEnc to it first.
	/// </summary>
	void CheckAllErrors()
	{
		List<string> ErrorList = new List<string>();

		foreach (Encounter_Holder item in AllEncounters)
		{
			ErrorList.Clear();
			CheckEncounter(item, ref ErrorList);

			foreach (var error in ErrorList)
			{
				Debug.LogError(GetFullDebugPath(CPEnc) + error);
			}
		}
	}

    /// <summary>
    /// Appends to the caller's list without clearing it, so a caller can collect errors for a whole
    /// pack. CPEnc is set first so that the error prefixes name this encounter.
    /// </summary>
    public void CheckEncounter(Encounter_Holder enc, ref List<string> ErrorList)
    {
        CPEnc = enc;
        // An encounter ParseOmpl skipped for its category has no Requirements.
        if (enc.Requirements != null)
            CheckRequirementsForError(enc.Requirements, ref ErrorList);

        // Each "{GotoTag_x}" dialog must find a dialog tagged x in the same encounter.
        // "{GotoTag_gate}" is read as "gate" by taking the text between the nine-character prefix
        // and the first '}'.
        var gotos = enc.GetAllSubDialogs().Where(x => x.MainText.StartsWith("{GotoTag_", true));
        foreach (var item in gotos)
        {
			string searchTag = item.MainText.Substring(9, item.MainText.IndexOf('}') - 9);
            var hit = enc.GetAllSubDialogs().FirstOrDefault(x => x.Tag == searchTag);
			if (hit == null)
			{
				ErrorList.Add("Has GotoTag: " + searchTag + " but it is not in the encounter");
			}
        }

        if (enc.Dialogs == null || enc.Dialogs.Length == 0)
        {
            ErrorList.Add("Encounter has no dialogue inside.");
            return;
        }

        foreach (Dialog_Holder dialog in enc.Dialogs)
        {
            CheckDialog(dialog, ref ErrorList);
            // ParseOmpl already moves such top-level dialogs to RandomSetting at load, so this
            // catches settings changed after parsing.
            if (enc.Encounter_Type != EncounterCategory.EncNxt && dialog.Setting == IslandSettings.DontChange && dialog.Chance != 0)
            {
                ErrorList.Add("First level dialogs cannot have DontChange as a setting. Plase choose some other setting.");
            }
        }
    }

    /// <summary>
    /// Checks one dialog and recurses through its choices into their dialogs, so one call covers a
    /// whole subtree.
    /// </summary>
    private void CheckDialog(Dialog_Holder dialog, ref List<string> ErrorList)
	{
        if (ComplainAboutLenghtIssues)
        {
            var splittedText = dialog.MainText.Split("{...}");

            string topText = splittedText[0].Trim();
            if (topText.Length > maxTopLenght)
            {
                // Overlong texts are scored on the choice-length scale; a 150-character enemy line
                // scores 150 * 100 / 120 = 125.
                LenghtProblemList.Add(new Pair<int, string>(topText.Length * maxChoiceLenght / maxTopLenght, GetFullDebugPath(CPEnc) + " : Top part too long at " + topText.Length + ", should be " + maxTopLenght + " : " + topText));
            }

            if (splittedText.Length == 2)
            {
                string enemyText = splittedText[1].Trim();

                if (enemyText.Length > maxEnemyDialogLenght)
                {
                    LenghtProblemList.Add(new Pair<int, string>(enemyText.Length * maxChoiceLenght / maxEnemyDialogLenght, GetFullDebugPath(CPEnc) + " : Enemy Dialog too long at " + enemyText.Length + ", should be " + maxEnemyDialogLenght + " : " + enemyText));
                }
            }
        }

        // Goto and GotoTag dialogs are jumps and skip all further checks, including those on any
        // children. This test is case-sensitive, unlike the marker tests in ParseDialog.
        if (dialog.MainText.StartsWith("{Goto_") == true || dialog.MainText.StartsWith("{GotoTag_") == true)
            return;

        if (dialog.Choices == null || dialog.Choices.Length == 0)
        {
            ErrorList.Add("Dialog is not connected to any choice : " + dialog.MainText);
        }


        CheckInhabitantsForErros(dialog.Inhabitant, ref ErrorList);
        // Characters are placed only when the setting changes, so listing inhabitants on a
        // DontChange dialog is reported.
        if (dialog.Inhabitant != string.Empty && dialog.Setting == IslandSettings.DontChange)
        {
            ErrorList.Add("Setting is DontChange and Inhabitant field is : " + dialog.Inhabitant + " Please change the dialog setting to something other then Dont Change to load characters");
        }
        CheckRewardsForErrors(dialog.Rewards, ref ErrorList);
        CheckRequirementsForError(dialog.Requirements, ref ErrorList);

        CheckForSpeaker(dialog, ref ErrorList);

        // A dialog without choices was already reported above; this only stops the recursion.
        if(dialog.Choices == null)
        {
            return;
        }

        foreach (Choice_Holder choice in dialog.Choices)
        {
            CheckChoice(choice, ref ErrorList);
        }
    }

    /// <summary>
    /// Checks one choice and recurses into its dialogs. A choice whose text starts with "{GoTag"
    /// skips its own checks; these are the jump choices made for {Previous_Choices}.
    /// </summary>
    private void CheckChoice(Choice_Holder choice, ref List<string> ErrorList)
    {
        if (ComplainAboutLenghtIssues)
        {
            string text = choice.ToolTip.Trim();
            if (text.Length > maxChoiceLenght)
            {
                LenghtProblemList.Add(new Pair<int, string>(text.Length * maxChoiceLenght / maxChoiceLenght, GetFullDebugPath(CPEnc) + " : Choice text too long at " + text.Length + ", should be " + maxChoiceLenght + " : " + text));
            }
        }
        if (choice.ToolTip.StartsWith("{GoTag") == false)
        {
            if (choice.type != ChoiceTypes.Sail && choice.type != ChoiceTypes.GameEnd)
            {
                if (choice.Dialogs == null || choice.Dialogs.Length == 0)
                {
                    ErrorList.Add("Choice is not connected to any dialog : " + choice.ToolTip);
                }
            }
            CheckRewardsForErrors(choice.Rewards, ref ErrorList);
            CheckRequirementsForError(choice.Requirements, ref ErrorList);

            if (choice.Rewards.Length != 0 && choice.type == ChoiceTypes.Sail)
            {
                ErrorList.Add("Reward was given on set sail choice : " + string.Join(", ", choice.Rewards));
            }

            // A tooltip opening with a bracket, such as "[Strong] Push", must carry a t_ or c_
            // requirement; "[Special Item]" is the one exempt opening.
            if (choice.ToolTip.StartsWith("[") && choice.ToolTip.StartsWith("[Special Item]") == false)
            {
                if (choice.Requirements.Any(x => x.StartsWith("t_") || x.StartsWith("c_")) == false)
                {
                    ErrorList.Add("Choice starts with [ but has no t_ or c_ requirement set " + choice.ToolTip);
                }
            }


            string iconLower = choice.IconName.ToLower();

            if (iconLower.StartsWith("{skill_"))
            {

                // For "{skill_x_1}", lower-cased, the seven-character prefix and the closing brace
                // are cut to give "x_1", and the first part, "x", is checked as a class name.
                string classPower = iconLower.Substring(7, iconLower.Length - 8);
                var cons = classPower.Split(new [] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                if (Enum<AnimatedClassType>.CheckIfExists(cons[0], true) == false)
                {
                    ErrorList.Add("Icon class cannot be found from " + choice.IconName);
                }
            }
            else if (iconLower.StartsWith("{party"))
            {

            }
            else if (DialogChoiceDicToControl != null)
            {
                // Icons not in the dictionary still pass if some weapon, main class or enemy class
                // power has that name, compared lower-case; any "{party" icon is accepted without
                // a check.
                if (DialogChoiceDicToControl.ContainsKey(iconLower) == false)
                {
                    var powerSearch = WeaponManager.Instance.AllWeapons.SelectMany(x => x.AttackPowers).Concat(MainClassHolder.Instance.MainClassList.Concat<CharacterStatHolder>(EnemyClassHolder.Instance.EnemyClassList).SelectMany(x => x.AttackPowers.Concat(x.MiscPowers).Concat(x.MovePowers)))
                        .Any(x => x.Name != null && x.Name.ToLower() == iconLower);
                    if (powerSearch == false)
                    {
                        ErrorList.Add("Choice Icon does not exist: " + choice.IconName);
                    }
                }
            }
        }

        // GoTag choices also reach this recursion, but they carry no dialogs.
        if (choice.Dialogs != null)
        {
            foreach (Dialog_Holder dialog in choice.Dialogs)
            {
                CheckDialog(dialog, ref ErrorList);
            }
        }

    }

    /// <summary>
    /// Finds the first pack listing the encounter. An encounter in no pack, such as most built-in
    /// ones, gets the default entry with a null key, and the prefix becomes "Not on file - Name :
    /// ".
    /// </summary>
    private string GetFullDebugPath(Encounter_Holder enc)
	{
		var file = FileSystem.FirstOrDefault(x => x.Value.Encounters.Contains(enc));
		if (string.IsNullOrEmpty(file.Key))
		{
			return "Not on file - " + enc.EncounterName + " : ";
		}
		else
		{
			return file.Key + " - " + enc.EncounterName + " : ";
		}
	}

	/// <summary>
	/// Checks a whitespace-separated inhabitant list. A pack_&lt;id&gt; token, optionally followed
	/// by _d+&lt;n&gt;, is looked up in the Inhabitants rows, and every character column of each
	/// matching row is checked; other tokens are checked as single class names.
	/// </summary>
	public void CheckInhabitantsForErros(string inhabitants, ref List<string> ErrorList)
	{
		var cons = inhabitants.Split(new char[0], StringSplitOptions.RemoveEmptyEntries);
		foreach (var con in cons)
		{
			if (con.StartsWith("pack_", true))
			{
				// "pack_7_d+2" gives packID "7" and deck text "2", which must be a whole number.
				var packID = con.Substring(5);
				if (packID.Contains("_"))
				{
					var splitted = packID.Split(new char[] { '_' });
					packID = splitted[0];
					if (splitted[1].StartsWith("d+"))
					{
						int deckIndx = 0;
						if (Int32.TryParse(splitted[1].Substring(2), out deckIndx) == false)
						{
							ErrorList.Add("PackId_d+x was used but x is not a number : " + con);
						}
					}
				}
				var List = Inhabitants.Instance.Rows.FindAll(x =>
				{
					return
						x._Pack_ID.Contains(packID);
				});
				if (List.Count == 0)
				{
					ErrorList.Add("Could not find a pack with id " + con);
				}
				else
				{
					foreach (var row in List)
					{
						// Empty character columns pass, since CheckSingleInhabitat accepts an
						// empty string.
						var cc = new string[] {row._Character1, row._Character2, row._Character3, row._Character4, row._Character5, row._Character6, row._Character7 };
						foreach (var npc in cc)
						{
							if (CheckSingleInhabitat(npc) == false)
							{
								ErrorList.Add("inhabitant in pack : " + row._GoogleFu_ID + " - is not a valid class: " + npc);
							}
						}
					}
				}
			}
			else if (con != "PreviousInhabitants" && con != "ClonePlayers" && con.StartsWith("remove_", true) == false)
			{
				// PreviousInhabitants, ClonePlayers and any remove_ token are accepted without a
				// check.
				if (CheckSingleInhabitat(con) == false)
				{
					ErrorList.Add("inhabitant is not a valid class: " + con);
				}
			}
		}
	}

	/// <summary>
	/// Only the part before the first '_' is checked, against both class enums, so "ElfQueen_n" is
	/// checked as "ElfQueen"; an empty name passes.
	/// </summary>
	bool CheckSingleInhabitat(string inhabitat)
	{
		if (inhabitat == string.Empty)
			return true;
		int index = inhabitat.IndexOf('_');
		if (index != -1)
		{
			inhabitat = inhabitat.Substring(0, index);
		}
		return Enum<AnimatedClassType>.CheckIfExists(inhabitat, false) || Enum<NPCClassType>.CheckIfExists(inhabitat, false);
	}


	/// <summary>
	/// Checks each reward against the known forms and reports unknown ones. Spaces and surrounding
	/// parentheses are stripped first, so "(Frag_M)" is checked as "Frag_M".
	/// </summary>
	public void CheckRewardsForErrors(string[] rewards, ref List<string> ErrorList)
	{
		if (rewards.Length == 0)
		{
			return;
		}

		for (int i = 0; i < rewards.Length; i++)
		{
			string Reward = rewards[i].Trim().Trim(new char[] { '(', ')' });
			if (Reward.StartsWith("Frag", StringComparison.OrdinalIgnoreCase)
				|| Reward.StartsWith("Dust", StringComparison.OrdinalIgnoreCase)
				|| Reward.StartsWith("Rune", StringComparison.OrdinalIgnoreCase)
				|| Reward.StartsWith("Food", StringComparison.OrdinalIgnoreCase)
				|| Reward.StartsWith("Pay_", StringComparison.OrdinalIgnoreCase))
			{

				String newReward = Reward;
				// Resource rewards need a size or amount after a five-character prefix such as
				// "Dust_". "Frag_M" gives "M" and "Dust_25" gives "25"; "Pay_Food_S" is first cut
				// to "Food_S" and gives "S".
				if (newReward.StartsWith("Pay_", StringComparison.OrdinalIgnoreCase))
				{
					newReward = newReward.Substring(4);
				}

				// "Dust_" alone, or anything else of five characters or fewer, has no size part
				// and is reported.
				if (newReward.Length <= 5)
				{
					ErrorList.Add("Reward lenght is wrong : " + Reward);
				}
				else
				{
					string Len = newReward.Substring(5);

					if (Len.Equals("s", StringComparison.OrdinalIgnoreCase) == false
						&& Len.Equals("m", StringComparison.OrdinalIgnoreCase) == false
						&& Len.Equals("l", StringComparison.OrdinalIgnoreCase) == false)
					{

						int amount = 0;
						if (Int32.TryParse(Len, out amount) == false)
						{
							ErrorList.Add("Reward is wrong mush be s - m or l : " + Reward);
						}
					}
				}
			}
			else if (Reward.Equals("StuffPack", StringComparison.OrdinalIgnoreCase))
			{
				// The fixed names and prefixes from here on are accepted without further checks,
				// except where a branch tests its argument.
				continue;
			}
			else if (Reward.Equals("AnyPack", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (Reward.Equals("StandardPack", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (Reward.Equals("TunPack", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (Reward.Equals("MaterialPack", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (Reward.Equals("Raise_Hero", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (Reward.Equals("Protect_Chosen", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (Reward.Equals("set_dust_limit", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (Reward.Equals("destoy_other_ship", StringComparison.OrdinalIgnoreCase)
				|| Reward.Equals("destroy_other_ship", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (Reward.StartsWith("SetGlobal_", true))
			{
				continue;
			}
			else if (Reward.StartsWith("SetLocal_", true))
			{
				continue;
			}
			else if (Reward.StartsWith("RemoveLocal_", true) || Reward.StartsWith("RemoveKey_", true))
			{
				continue;
			}
			else if (Reward.StartsWith("Unlock_", true))
			{
				continue;
			}
			else if (Reward.StartsWith("Companion_", true))
			{
				// "Companion_X" checks "X" as a class name.
				string className = Reward.Substring(10);
				if (Enum<AnimatedClassType>.CheckIfExists(className, false) == false)
				{
					ErrorList.Add("Companion named : " + className + " does not exist");
				}
			}
			else if (Reward.StartsWith("RemoveCompanion", true))
			{
				// RemoveCompanion takes a class name or a number as its second part; without a
				// second part nothing is checked.
				var tokens = Reward.Split(new char[] { '_' });
				if (tokens.Length >= 2)
				{
					var name = tokens[1];
					int index = 0;
					if (Enum<AnimatedClassType>.CheckIfExists(name, false) == false
						&& Int32.TryParse(name, out index) == false)
					{
						ErrorList.Add("RemoveCompanion for : " + name + " - name is wrong, it does not exist");
					}
				}
			}
			else if (Reward.StartsWith("Quest_", true))
			{
				// The quest must name an existing encounter. In the Story Builder scene,
				// encounters in packs are searched as well, including packs that are switched off
				// or were pulled for errors.
				string questName = Reward.Substring(6).Trim();
				// Quests should also affect story builder pack encounters
				var source = AllEncounters;
				if (Application.loadedLevelName == "Story Builder")
				{
					source = source.Concat(FileSystem.SelectMany(y => y.Value.Encounters));
				}
				if (source.Any(x => x.EncounterName == questName) == false)
				{
					ErrorList.Add(" - Quest given but a quest with that name could not be found under this file : " + questName);
				}
			}
			else if (Reward.StartsWith("QuestToShip:", true))
			{
				// The form is "QuestToShip:<ship>:<quest>". The text up to the next colon is the
				// ship, with "Guild_Ship_" and "_Ship" removed before the ShipPrefType check, and
				// the rest is the quest name.
				string data = Reward.Substring(12);
				int indx = data.IndexOf(':');
				if (indx == -1)
				{
					ErrorList.Add("Reward has problem " + Reward);
					continue;
				}
				var shipStr = data.Substring(0, indx);
				shipStr = shipStr.Replace("Guild_Ship_", string.Empty).Replace("_Ship", string.Empty);
				if (Enum<ShipPrefType>.CheckIfExists(shipStr, false) == false)
				{
					ErrorList.Add(Reward + " - has invalide ShipPrefType");
				}
				string questName = data.Substring(indx + 1).Trim();
				if (AllEncounters.Any(x => x.EncounterName == questName) == false)
				{
					ErrorList.Add(" - Quest given but not found check name: " + questName);
				}
			}
			else if (Reward.StartsWith("QuestbyShip_", true))
			{
				// "QuestbyShip_Orc_Harbor" is split at the first '_' after the prefix, giving ship
				// "Orc" and quest "Harbor"; the quest is checked against the game lists only.
				string data = Reward.Substring(12);
				int indx = data.IndexOf('_');
				if (indx == -1)
				{
					ErrorList.Add("Reward has problem " + Reward);
					continue;
				}
				var className = data.Substring(0, indx);
				className = className.Replace("Guild_Ship_", string.Empty).Replace("_Ship", string.Empty);
				if (Enum<ShipPrefType>.CheckIfExists(className, false) == false)
				{
					ErrorList.Add("Reward has wrong Ship type " + Reward);
				}
				string questName = data.Substring(indx + 1).Trim();
				if (AllEncounters.Any(x => x.EncounterName == questName) == false)
				{
					ErrorList.Add(" - Quest given but not found check name: " + questName);
				}
			}
			else if (Reward.StartsWith("QuestRace_", true))
			{
				string data = Reward.Substring(10);
				if (Enum<Race>.CheckIfExists(data, false) == false)
				{
					ErrorList.Add("Reward has wrong race " + Reward);
				}
			}
			else if (Reward.StartsWith("Upgrade_", true))
			{
				// Upgrade_ rewards with four parts are accepted as they are. With three or five
				// parts the class in the second part is checked, and five parts also need a number
				// last.
				var tok = Reward.Split(new char[] { '_' });
				if (tok.Length == 4)
					continue;
				if (tok.Length != 5 && tok.Length != 3)
				{
					ErrorList.Add("Reward has wrong number of inputs " + Reward);
				}
				else
				{
					if (Enum<AnimatedClassType>.CheckIfExists(tok[1], false) == false)
					{
						ErrorList.Add("Reward has wrong class type " + Reward);
					}
					int indx = 0;
					if (tok.Length == 5)
					{
						if (Int32.TryParse(tok[4], out indx) == false)
						{
							ErrorList.Add("upgrade needs to have index " + Reward);
						}
					}
				}
			}
			else if (Reward.StartsWith("Lose_Reputation_", true))
			{
				// "Lose_Reputation_X" checks the race in the third part.
				var data = Reward.Split(new char[] { '_' });
				if (Enum<Race>.CheckIfExists(data[2], false) == false)
				{
					ErrorList.Add("Reward has wrong race " + Reward);
				}
			}
			else if (Reward.StartsWith("Reputation_", true)
				|| Reward.StartsWith("SetRace_", true) || Reward.StartsWith("giveBeacon_", true))
			{
				// Reputation_, SetRace_ and giveBeacon_ check the race in the second part.
				var data = Reward.Split(new char[] { '_' });
				if (Enum<Race>.CheckIfExists(data[1], true) == false)
				{
					ErrorList.Add("Reward has wrong race " + Reward);
				}
			}
			else if (Reward.StartsWith("SetIslandTag_", true))
			{
				continue;
			}
			else if (Reward.StartsWith("RemoveIslandTag_", true))
			{
				continue;
			}
			else if (Reward.StartsWith("persona_", true))
			{
				// An unknown persona is only logged, not added to ErrorList, so it does not keep a
				// pack out of the game.
				var PersonaName = Reward.Substring(8).Split(new char[] { '_' })[0];
				if (SingletonWithFullInspector<TraitManager>.Instance.Personas.Any(x => { return x.Name == PersonaName; }) == false)
				{
					Debug.LogError("Persona not found! " + Reward);
				}
			}
			else if (Reward == "ShowSpecialTooltip")
			{
				continue;
			}
			else if (Reward.Equals("Party_Heal", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (Reward.StartsWith("Achive_", true))
			{
				continue;
			}
			else if (Reward.StartsWith("ClearPersonas_", true))
			{
				continue;
			}
			else
			{
				ErrorList.Add("Reward is wrong: " + Reward);
			}
		}
	}

	/// <summary>
	/// Checks each requirement against the known forms; anything unmatched is reported. Parentheses
	/// and every "no_" are removed first, so "(no_c_X)" is checked as "c_X". Empty entries, which
	/// whitespace splitting can produce, are skipped.
	/// </summary>
	public void CheckRequirementsForError(string[] PreqList, ref List<string> ErrorList)
	{
		foreach (var Pre in PreqList)
		{
			if (string.IsNullOrEmpty(Pre))
			{
				continue;
			}

			string controlReq = Pre.Replace("(", string.Empty).Replace(")", string.Empty).Replace("no_", string.Empty);

			if (controlReq.StartsWith("c_"))
			{
				if (Enum<AnimatedClassType>.CheckIfExists(controlReq.Substring(2), false) == false)
				{
					ErrorList.Add("Wrong class type: " + controlReq);
				}
			}
			else if (controlReq.StartsWith("m_", true))
			{
				string mushType = controlReq.Substring(2);
				if (Enum<FloraTypes>.CheckIfExists(mushType, false) == false)
				{
					ErrorList.Add("Wrong flora type: " + controlReq);
				}
			}
			else if (controlReq.StartsWith("r_", true))
			{
				// "r_Fragment_3" is read as "r_Frag_3", which splits into the three parts r, Frag
				// and 3; Frag is then checked as a resource type.
				var splittedr = controlReq.Replace("Fragment", "Frag").Split(new char[] { '_' });
				if (splittedr.Length != 3)
				{
					ErrorList.Add(" Wrong requirement parameter count  " + controlReq);
				}

				if (Enum<ResourceTypes>.CheckIfExists(splittedr[1], true) == false)
				{
					ErrorList.Add("Wrong requirement type " + controlReq);
				}
			}
			else if (controlReq.Equals("Party_is_FULL", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (controlReq.Equals("Party_of_1", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
            else if (controlReq.StartsWith("MaxPartySize_", StringComparison.OrdinalIgnoreCase))
			{
				// "MaxPartySize_4" must have exactly two parts, with a number second.
				int indx = 0;
				var splitted = controlReq.Split(new char[] { '_' });
				if (splitted.Length != 2)
				{
					ErrorList.Add("Wrong requirement parameter count " + controlReq);
				}

				if (Int32.TryParse(splitted[1], out indx) == false)
				{
					ErrorList.Add("Parameter of PartySize shoud be a number: " + controlReq);
				}
			}
			else if (controlReq.Equals("companion_male", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (controlReq.Equals("companion_female", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (controlReq.Equals("companion_any", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (controlReq.Equals("OnlyOnce"))
			{
				continue;
			}
            else if (controlReq.Equals("Dead_Hero", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            else if (controlReq.Equals("Party_All_Protected", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            else if (controlReq.Equals("dust_limit", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
			else if (controlReq.Equals("homeland", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (controlReq.Equals("conquered", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (controlReq.Equals("unlockPossible", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (controlReq.StartsWith("Island_", true))
			{
				continue;
			}
			else if (controlReq.StartsWith("difficulty_", true))
			{
				// Accepts "difficulty_2" (two parts, a number second) or "difficulty_min_2" (three
				// parts, min and then a number).
				var tokens = controlReq.Split(new char[] { '_' });
				if (tokens.Length < 2 || tokens.Length > 3)
				{
					ErrorList.Add(controlReq + " has invalid number of parameters it should be like difficulty_2 or difficulty_min_2");
				}
				else
				{
					int valueInt;
					if (tokens[1] == "min")
					{
						if (tokens.Length != 3)
						{
							ErrorList.Add(controlReq + " has invalid number of parameters it should be like difficulty_2 or difficulty_min_2");
						}
						else if (Int32.TryParse(tokens[2], out valueInt) == false)
						{
							ErrorList.Add(controlReq + " needs to have difficulty as a number");
						}
					}
					else
					{
						if (tokens.Length != 2)
						{
							ErrorList.Add(controlReq + " has invalid number of parameters it should be like difficulty_2 or difficulty_min_2");
						}
						else if (Int32.TryParse(tokens[1], out valueInt) == false)
						{
							ErrorList.Add(controlReq + " needs to have difficulty as a number");
						}
					}
				}
			}
			else if (controlReq.StartsWith("has_", true))
			{
				continue;
			}
			else if (controlReq.StartsWith("count_", true))
			{
				// "count_2_x" leaves "2_x", whose text before the first '_' must be a whole
				// number; atleast_ below follows the same rule.
				var tempS = controlReq.Substring(6);
				var indx = tempS.IndexOf('_');
				int count = 0;
				if (indx == -1 || Int32.TryParse(tempS.Substring(0, indx), out count) == false)
				{
					ErrorList.Add(controlReq + " doesnt have an integer to count!!");
				}
			}
            else if (controlReq.StartsWith("atleast_", true))
            {
                var tempS = controlReq.Substring(8);
                var indx = tempS.IndexOf('_');
                int count = 0;

                if (indx == -1 || Int32.TryParse(tempS.Substring(0, indx), out count) == false)
                {
                    ErrorList.Add(controlReq + " doesnt have an integer to count!!");
                }
            }
			else if (controlReq.StartsWith("Upgrade_", true))
			{
				continue;
			}
			else if (controlReq.StartsWith("t_", true))
			{
				// Only the second part, the trait name, is checked.
				var tokens = controlReq.Split(new char[] { '_' });
				if (Enum<Traits>.CheckIfExists(tokens[1], false) == false)
				{
					ErrorList.Add(controlReq + " doesnt have a valid Trait");
				}
			}
			else if (controlReq.StartsWith("race_", true))
			{
				var tokens = controlReq.Split(new char[] { '_' });
				if (Enum<Race>.CheckIfExists(tokens[1], false) == false)
				{
					ErrorList.Add(controlReq + " doesnt have a valid Race");
				}
			}
			else if (controlReq.StartsWith("rep_", true))
			{
				// The form is rep_<race>_<operator>_<value>: four parts, a known race, and one of
				// >=, <=, >, < or =; the value itself is not parsed.
				var tokens = controlReq.Split(new char[] { '_' });
				if (tokens.Length != 4)
				{
					ErrorList.Add(controlReq + " wrong requrement lenght");
				}

				if (Enum<Race>.CheckIfExists(tokens[1], false) == false)
				{
					ErrorList.Add(controlReq + " doesnt have a valid Race");
				}

				string tValue = tokens.Length > 2 ? tokens[2] : string.Empty;
				if (tValue != ">=" && tValue != "<=" && tValue != ">" && tValue != "<" && tValue != "=")
				{
					ErrorList.Add(controlReq + " has wrong control type");
				}
			}
			else if (controlReq.StartsWith("poor_", true))
			{
				// poor_ and rich_ both take a resource type after the five-character prefix.
				if (Enum<ResourceTypes>.CheckIfExists(controlReq.Substring(5), true) == false)
				{
					ErrorList.Add("Wrong requirement ResourceTypes " + controlReq);
				}
			}
			else if (controlReq.StartsWith("rich_", true))
			{
				if (Enum<ResourceTypes>.CheckIfExists(controlReq.Substring(5), true) == false)
				{
					ErrorList.Add("Wrong requirement ResourceTypes " + controlReq);
				}
			}
			else if (controlReq.StartsWith("AllyAlive", true))
			{
				// Bare "AllyAlive" passes. Otherwise the text from the eleventh character on must
				// be a number or a class, so "AllyAlive_3" gives "3".
				if (controlReq.Length != 9)
				{
					int value;
					if (Int32.TryParse(controlReq.Substring(10), out value) == false)
					{
						string className = controlReq.Substring(10);
						if (Enum<AnimatedClassType>.CheckIfExists(className, false) == false)
						{
							ErrorList.Add("Wrong classType for " + controlReq);
						}
					}
				}
			}
			else if (controlReq.StartsWith("npc_", true))
			{
				// npc_ accepts a name from either class enum.
				string className = controlReq.Substring(4);
				if (Enum<AnimatedClassType>.CheckIfExists(className, false) == false && Enum<NPCClassType>.CheckIfExists(className, false) == false)
				{
					ErrorList.Add("Not a valid class type: " + controlReq);
				}
			}
			else if (controlReq.StartsWith("best_", true))
			{
				var tokens = controlReq.Split(new char[] { '_' });
				if (tokens.Length < 3)
				{
					ErrorList.Add(controlReq + " needs more parameters");
				}
			}
			else if (controlReq.StartsWith("persona_", true))
			{

			}
			else if (controlReq.StartsWith("teamhas_", true))
			{
			}
			else if (controlReq.StartsWith("AnkhOfProtectionCount_", true))
			{
				var tokens = controlReq.Split(new char[] { '_' });
				int value;
				if (tokens.Length != 2 || Int32.TryParse(tokens[1], out value) == false)
				{
					ErrorList.Add(controlReq + " has wrong parameters");
				}
			}
			else if (controlReq.Equals("shipyard", StringComparison.OrdinalIgnoreCase))
			{
				continue;
			}
			else if (controlReq.StartsWith("CurrentPartySize_", true))
			{
				// The text after the 17-character "CurrentPartySize_" prefix must be a number;
				// CompanionCount_ below does the same after its 15 characters.
				int value;
				if (Int32.TryParse(controlReq.Substring(17), out value) == false)
				{
					ErrorList.Add(controlReq + " needs a number as parameter");
				}
			}
			else if (controlReq.StartsWith("CompanionCount_", true))
			{
				int value;
				if (Int32.TryParse(controlReq.Substring(15), out value) == false)
				{
					ErrorList.Add(controlReq + " needs a number as parameter");
				}
			}
			else
			{
				ErrorList.Add("Requirement is wrong: " + controlReq);
			}
		}
	}

	/// <summary>
	/// Dialog text containing "{...}" needs someone to speak it. The walk goes up through the
	/// parents while the inhabitant is empty and the setting is DontChange, since such dialogs keep
	/// the earlier scene. It stops without error at the first dialog with inhabitants or past the
	/// root, and reports an error when it meets an empty inhabitant with a scene-changing setting.
	/// </summary>
	void CheckForSpeaker(Dialog_Holder dialog, ref List<string> ErrorList)
	{
		if (dialog.MainText.Contains("{...}"))
		{
			Dialog_Holder dialogInUse = dialog;
			while (dialogInUse != null)
			{
				if (dialogInUse.Inhabitant == string.Empty)
				{
					if (dialogInUse.Setting == IslandSettings.DontChange)
					{
						dialogInUse = dialogInUse.Parent_dialog;
						continue;
					}
					else
					{
						ErrorList.Add(" {...} was called with no inhabitant - " + dialog.MainText);
						break;
					}
				}
				else
				{
					break;
				}
			}

		}
	}

	string GetUserStoriesPath()
	{
        // Stories live in a fixed subfolder of the user's Documents folder; the same path is used
        // for reading, writing and deleting.
        string path = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        path += "/Overfall User Stories";
        return path;
	}

	public bool ExportToUserStories(string fileName, bool DontAddToGame = false)
	{
		// An empty result means the name is not in FileSystem.
		var content = SerializeFile(fileName, DontAddToGame);
		if (content == string.Empty)
			return false;
		
		// With Steam, the text is written as UTF-8 bytes to remote storage, which
		// ReadAllEncounters reads back with the same encoding; otherwise it goes to the Documents
		// folder as "<name>.xml".
		if (SteamHandle.SteamConnected)
		{
			byte[] bytes = System.Text.Encoding.UTF8.GetBytes(content);
			SteamRemoteStorage.FileWrite(fileName + ".xml", bytes, bytes.Length);
		}
		else
		{
			string path = GetUserStoriesPath();
			if (!System.IO.Directory.Exists(path))
			{
				System.IO.Directory.CreateDirectory(path);
			}
			System.IO.File.WriteAllText(path + "/" + fileName + ".xml", content);
		}
		return true;
	}

	/// <summary>
	/// Removes a story's pack and its saved file, then writes the serialized text to a trash folder
	/// in the temporary cache so it can be recovered. The game lists are not touched here.
	/// </summary>
	public void DeleteFile(string fileName)
	{
		// Serialized before the pack is removed, since SerializeFile needs it in FileSystem; an
		// unknown name gives empty text, and the trash file is then written empty.
		var fileContent = SerializeFile(fileName);
		if (FileSystem.ContainsKey(fileName))
		{
			FileSystem.Remove(fileName);
		}

		if (SteamHandle.SteamConnected)
		{
			SteamRemoteStorage.FileDelete(fileName + ".xml");
		}
		else
		{
			// The file was read from either form; ExportToUserStories writes the .xml one.
			string path = GetUserStoriesPath();
			// File.Delete does nothing when the file does not exist, so deleting both forms is
			// harmless.
			System.IO.File.Delete(path + "/" + fileName + ".xml");
			System.IO.File.Delete(path + "/" + fileName + ".opml");
		}

		string trashPath = Application.temporaryCachePath + "/Overfall Trash";
		if (System.IO.Directory.Exists(trashPath) == false)
		{
			System.IO.Directory.CreateDirectory(trashPath);
		}
		System.IO.File.WriteAllText(trashPath + "/" + fileName + ".xml", fileContent);
		Debug.Log(trashPath);

	}

	/// <summary>
	/// path is given without an extension, and ".xml" is added.
	/// </summary>
	public bool ExportEncounterToFile(string fileName, string path)
	{
		var fContent = SerializeFile(fileName);
		if (fContent == String.Empty)
			return false;

		System.IO.File.WriteAllText(path + ".xml", fContent);
		return true;
	}

	/// <summary>
	/// Validates every encounter of the pack first. Any error forces the DontAddToGame marker, so a
	/// story with errors is still written but loads outside the game lists. The author element is
	/// the current player's name, whatever the pack's Author.
	/// </summary>
	public string SerializeFile(string fileName, bool DontAddToGame = false)
	{
		if (FileSystem.ContainsKey(fileName) == false)
		{
			Debug.LogError("SaveFileToTarget was called with wrong file name " + fileName);
			return string.Empty;
		}

		var pack = FileSystem[fileName];
		List<string> ErrorList = new List<string>();
		foreach (var Encounter in pack.Encounters)
		{
			CheckEncounter(Encounter, ref ErrorList);
		}

		if (ErrorList.Count != 0)
		{
			DontAddToGame = true;
		}

		var root = new XElement("opml",
			new XAttribute("version", "1.0")
			);
		var head = new XElement("head",
				new XElement("title", "Story Builder"),
				new XElement("author", SteamHandle.PlayerName)
				);
		// The workshop fields are written only for packs with a Steam id, and ParseOmpl reads the
		// same elements back.
		if (pack.steamID != 0)
		{
			head.Add(new XElement("steamID", pack.steamID));
			head.Add(new XElement("Title", pack.Title));
			head.Add(new XElement("Description", pack.Description));
		}
		if (DontAddToGame)
		{
			head.Add(new XElement("DontAddToGame"));
		}
		var body = new XElement("body");
		foreach (var item in pack.Encounters)
		{
			body.Add(item.GetXML());
		}
		root.Add(head);
		root.Add(body);

		// XElement.ToString writes no declaration, so one is prepended by hand.
		string content = "<?xml version=\"1.0\" encoding=\"utf-16\"?>\n" + root.ToString();
		print("SerializeFile: " + fileName + "\n" + content);

		return content;
	}

    /// <summary>
    /// Counts the encounters folded into the Encounter category; it is reset at the start of
    /// ReadAllEncounters.
    /// </summary>
    static int MainEncounterCount;
}
