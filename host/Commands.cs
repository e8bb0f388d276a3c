using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The commands the start reads, one a line. Each plays the player's part (or the editor's, for
/// `button` and `set`) and runs the frames it takes. The tests drive scenes with the same commands.
/// </summary>
public partial class Commands
{
    readonly TextWriter output;
    string scene = "";
    GameObject hovered;

    public bool Quit { get; private set; }

    public Commands(TextWriter output)
    {
        this.output = output;
    }

    public void Run(string line)
    {
        var words = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith("#"))
            return;
        try
        {
            Execute(words[0], words.Skip(1).ToArray());
        }
        catch (Exception e)
        {
            output.WriteLine("error: " + e.Message);
        }
        if (EngineHost.QuitRequested && !Quit)
            Execute("quit", new string[0]);
        // A new scene plays one frame, so its Start methods have run before the next command.
        while (Application.loadedLevelName != scene)
        {
            scene = Application.loadedLevelName;
            output.WriteLine("scene " + scene);
            EngineHost.Frames(1);
        }
    }

    static string Rest(string[] args, int from)
    {
        return string.Join(" ", args.Skip(from));
    }

    static float Number(string s)
    {
        return float.Parse(s, CultureInfo.InvariantCulture);
    }

    void Execute(string command, string[] args)
    {
        switch (command)
        {
            case "frames":
                EngineHost.Frames(int.Parse(args[0]));
                break;
            case "wait":
                EngineHost.Seconds(Number(args[0]));
                break;
            case "scene":
                EngineHost.LoadScene(Rest(args, 0));
                EngineHost.Seconds(2);
                break;
            case "click":
                Click(Find(Rest(args, 0)));
                break;
            case "hover":
                Hover(Find(Rest(args, 0)));
                break;
            case "type":
                Type(Find(args[0]), Rest(args, 1));
                break;
            case "select":
                Find(args[0]).GetComponent<Dropdown>().value = int.Parse(args[1]);
                EngineHost.Frames(1);
                break;
            case "toggle":
                var toggle = Find(args[0]).GetComponent<Toggle>();
                toggle.isOn = !toggle.isOn;
                EngineHost.Frames(1);
                break;
            case "key":
                Hold(Keys(args[0]), 0);
                break;
            case "hold":
                Hold(Keys(args[0]), Number(args[1]));
                break;
            case "mouse":
                EngineHost.MoveMouse(new Vector3(Number(args[0]), Number(args[1])));
                if (args.Length > 2)
                    Hold(new[] { KeyCode.Mouse0 + int.Parse(args[2]) }, args.Length > 3 ? Number(args[3]) : 0);
                else
                    EngineHost.Frames(1);
                break;
            case "button":
                InspectorButton(Find(args[0]), args[1]);
                break;
            case "set":
                Set(Find(args[0]), args[1], Rest(args, 2));
                break;
            case "get":
                output.WriteLine(args[1] + " = " + Get(Find(args[0]), args[1]));
                break;
            case "show":
                Show();
                break;
            case "quit":
                // As Unity does at exit: OnApplicationQuit, then every object is destroyed (OnDestroy).
                EngineHost.Quit();
                EngineHost.DestroyAll();
                Quit = true;
                break;
            default:
                output.WriteLine("unknown command: " + command);
                break;
        }
    }

    static KeyCode[] Keys(string keys)
    {
        return keys.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
    }

    /// <summary>Down in one frame, held the given seconds, up in the next frame.</summary>
    static void Hold(KeyCode[] keys, float seconds)
    {
        EngineHost.Press(keys);
        EngineHost.Frames(1);
        EngineHost.Seconds(seconds - 1f / 60);
        EngineHost.Release(keys);
        EngineHost.Frames(1);
    }

    /// <summary>An active object by its path (`Root/Child/Button`), the end of its path, or its name;
    /// `PATH#N` is the N-th (from 0) of several, in the order `show` prints them.</summary>
    static GameObject Find(string path)
    {
        int pick = -1;
        int hash = path.LastIndexOf('#');
        if (hash > 0 && int.TryParse(path.Substring(hash + 1), out pick))
            path = path.Substring(0, hash);
        // The active objects, depth first (an object with a RectTransform has two transforms).
        var found = EngineHost.Objects.Where(g => g.transform.parent == null).SelectMany(g => g.GetComponentsInChildren<Transform>())
            .Select(t => t.gameObject).Distinct().Where(g => ("/" + g.transform.GetPath()).EndsWith("/" + path)).ToList();
        if (found.Count == 1 && pick < 0)
            return found[0];
        if (pick >= 0 && pick < found.Count)
            return found[pick];
        if (found.Count == 0 || pick >= 0)
            throw new ArgumentException("no active object " + path + (pick >= 0 ? "#" + pick : ""));
        throw new ArgumentException(path + " is ambiguous (PATH#N picks one): " + string.Join(", ", found.Select(g => g.transform.GetPath())));
    }

    /// <summary>NGUI's OnClick message (UIEventListener too), a uGUI Button, OnMouseUpAsButton.</summary>
    static void Click(GameObject go)
    {
        // NGUI's camera hits only enabled colliders: an object whose collider is switched off takes no click.
        if (go.GetComponents<Behaviour>().Any(b => (b is Collider || b is Collider2D) && !b.enabled))
            return;
        // A disabled NGUI button takes no click.
        var uiButton = go.GetComponent<UIButton>();
        if (uiButton == null || uiButton.isEnabled)
            go.SendMessage("OnClick", SendMessageOptions.DontRequireReceiver);
        var button = go.GetComponent<Button>();
        if (button != null && button.interactable)
            button.onClick.Invoke();
        go.SendMessage("OnMouseUpAsButton", SendMessageOptions.DontRequireReceiver);
        EngineHost.Frames(1);
    }

    void Hover(GameObject go)
    {
        if (hovered != null && hovered != go)
        {
            hovered.SendMessage("OnHover", false, SendMessageOptions.DontRequireReceiver);
            hovered.SendMessage("OnMouseExit", SendMessageOptions.DontRequireReceiver);
        }
        hovered = go;
        go.SendMessage("OnHover", true, SendMessageOptions.DontRequireReceiver);
        go.SendMessage("OnMouseEnter", SendMessageOptions.DontRequireReceiver);
        EngineHost.Frames(1);
    }

    static void Type(GameObject go, string text)
    {
        var input = go.GetComponent<UIInput>();
        var field = go.GetComponent<InputField>();
        // "\n" in the text is a line break.
        text = text.Replace("\\n", "\n");
        if (input != null)
            input.value = text;
        else
        {
            field.text = text;
            field.onEndEdit.Invoke(text);
        }
        EngineHost.Frames(1);
    }

    static void InspectorButton(GameObject go, string method)
    {
        foreach (var c in go.GetComponents<Component>())
        {
            var m = c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (m != null && m.IsDefined(typeof(FullInspector.InspectorButtonAttribute), true))
            {
                try
                {
                    m.Invoke(c, null);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
                return;
            }
        }
        throw new ArgumentException("no [InspectorButton] " + method + " on " + go.transform.GetPath());
    }

    /// <summary>VALUE is JSON (a number, true, a quoted string, an object) or else plain text.</summary>
    static void Set(GameObject go, string member, string value)
    {
        JToken token;
        try
        {
            token = JToken.Parse(value);
        }
        catch (Exception)
        {
            token = value;
        }
        EngineHost.Populate(Inspected(go, member), new JObject { { member, token } }.ToString());
    }

    const BindingFlags InspectorMembers = BindingFlags.Instance | BindingFlags.Public;

    /// <summary>The first component of the object with that inspector field.</summary>
    static Component Inspected(GameObject go, string member)
    {
        var c = go.GetComponents<Component>().FirstOrDefault(x => x.GetType().GetField(member, InspectorMembers) != null || x.GetType().GetProperty(member, InspectorMembers) != null);
        if (c == null)
            throw new ArgumentException("no inspector field " + member + " on " + go.transform.GetPath());
        return c;
    }

    /// <summary>An inspector field's value as the inspector shows it, in the data files' form.</summary>
    static string Get(GameObject go, string member)
    {
        var c = Inspected(go, member);
        var field = c.GetType().GetField(member, InspectorMembers);
        return EngineHost.Inspect(field != null ? field.GetValue(c) : c.GetType().GetProperty(member, InspectorMembers).GetValue(c));
    }

    /// <summary>What a player would see: the texts, pictures (2D sprites the data names; "dim" when greyed),
    /// buttons, inputs and the movie of the active objects.</summary>
    void Show()
    {
        var battle = Singleton<BattleUIManager>.Instance;
        if (battle != null && !battle.gameObject.activeInHierarchy)
            battle = null;
        var summedUp = SummedUp(battle);
        var dialog = UnityEngine.Object.FindObjectOfType<DialogManager>();
        foreach (var go in EngineHost.Objects.Where(g => g.transform.parent == null))
            Show(go, summedUp, dialog);
        var map = SingletonWithFullInspector<MapGenerator>.Instance;
        if (map != null && map.transform.GetChild(0).gameObject.activeInHierarchy)
            ShowMap(map);
        if (battle != null)
            ShowBattle(battle);
        var stage = UnityEngine.Object.FindObjectOfType<EditDialogMaster>();
        if (stage != null)
            ShowStage(stage);
    }

    /// <summary>The sea map as the player sees it: the day, the ship, the party's resources, the islands
    /// and ships in sight (10 units, nearest first) and the quests on the map.</summary>
    void ShowMap(MapGenerator map)
    {
        var ship = Singleton<PlayerShipHandle>.Instance.transform.position;
        var party = SingletonWithFullInspector<PartyManager>.Instance;
        output.WriteLine("  map: day {0}, ship at {1}; Frag {2}, Food {3}, Dust {4}, Rune {5}",
            (int)((map.MapTime + 0.5f) / map.OneDayInSeconds) + 1, At(ship), party.Frag, party.Food, party.Dust, party.Rune);
        var things = map.IslandList.Where(x => x != null).Select(x => (QuestableObject)x).Concat(map.EnemyList.Where(x => x != null && x.gameObject.activeInHierarchy));
        foreach (var thing in things.Where(x => (x.transform.position - ship).magnitude < 10).OrderBy(x => (x.transform.position - ship).magnitude).Take(12))
            output.WriteLine("  {0} {1}, {2:0.0} away: {3}", thing.name, At(thing.transform.position), (thing.transform.position - ship).magnitude, Describe(thing));
        foreach (var quest in things.Where(x => x.PreSetEncounter != null))
            output.WriteLine("  quest \"{0}\": {1} {2}", quest.PreSetEncounter.EncounterName, quest.name, At(quest.transform.position));
    }

    /// <summary>A choice bubble the player can click (one that waits off screen is left out): its icon,
    /// its text as written (hovering shows it filled in) and the party member it stands beside, who
    /// makes the choice.</summary>
    void ShowChoice(DialogManager dialog, GameObject bubble)
    {
        var icon = dialog.DialogSprites[System.Array.IndexOf(dialog.DialogCharAttachs, bubble.transform)];
        var listener = icon.GetComponent<UIEventListener>();
        if (listener == null || listener.onClick == null)
            return;
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic;
        var choices = (Dictionary<GameObject, Choice_Holder>)typeof(DialogManager).GetField("ChoiceDic", flags).GetValue(dialog);
        Choice_Holder choice;
        var text = !(bool)typeof(DialogManager).GetField("PartyChooserInAction", flags).GetValue(dialog) && choices.TryGetValue(icon.gameObject, out choice)
            ? " " + Quote(choice.ToolTip) : "";
        var at = bubble.transform.position;
        var who = PartyManager.AllParty.FirstOrDefault(x => Math.Abs(x.transform.position.x - at.x) + Math.Abs(x.transform.position.y - at.y) < 0.01f);
        output.WriteLine("  {0}: [{1}]{2}{3}", bubble.transform.GetPath(), icon.sprite2D == null ? "" : icon.sprite2D.name, text, who == null ? "" : " (" + who.name + ")");
    }

    static string At(Vector3 p)
    {
        return string.Format(CultureInfo.InvariantCulture, "({0:0.0}, {1:0.0})", p.x, p.z);
    }

    static string Describe(QuestableObject thing)
    {
        var island = thing as IslandHandler;
        if (island != null)
            return string.Join(", ", new[] { island.RaceInside.ToString(), island.FloraHere.ToString(),
                island.Catagory == EncounterCategory.NotAssigned ? null : island.Catagory.ToString(), island.HasShipYard ? "shipyard" : null, island.VisitedMark.enabled ? "visited" : null,
                "resources " + island.CurrentResource }.Where(x => x != null));
        var ship = (EnemyShipAI)thing;
        return string.Format("{0} ship, {1}, health {2}/{3}, cargo {4}/{5}", ship.ShipRace, ship.ShipAI, ship.currentHealth, ship.MaxHealth, ship.CurrentResource, ship.MaxResource);
    }

    static string Quote(string text)
    {
        return "\"" + text.Replace("\n", "\\n") + "\"";
    }

    /// <summary>An object and its children; the battle summary's parts and the dialog's choice bubbles
    /// are told on their own.</summary>
    void Show(GameObject go, GameObject[] summedUp, DialogManager dialog)
    {
        if (!go.activeInHierarchy || summedUp.Contains(go))
            return;
        var node = go.GetComponent<StoryBuilderNode>();
        if (node != null)
        {
            // The tree is shown from its first node; a node's buttons are left out.
            if (node.Parent == null)
                ShowTree(node);
            return;
        }
        var seen = new List<string>();
        if (dialog != null && dialog.DialogCharAttachs.Contains(go.transform))
        {
            ShowChoice(dialog, go);
            return;
        }
        var reward = go.GetComponent<DialogRewardBox>();
        if (reward != null)
            seen.Add(Quote(reward.GetComponent<ShowTooltip>().Tooltip));
        var label = go.GetComponent<UILabel>();
        if (label != null && label.enabled && label.text != "")
            seen.Add(Quote(label.text));
        var text = go.GetComponent<Text>();
        if (text != null && text.enabled && text.text != "")
            seen.Add(Quote(text.text));
        var sprite = go.GetComponent<UI2DSprite>();
        if (sprite != null && sprite.sprite2D != null && EngineHost.ResourcePath(sprite.sprite2D) != null)
            seen.Add("[" + sprite.sprite2D.name + (!sprite.color.Equals(Color.white) ? " dim]" : "]"));
        var uiButton = go.GetComponent<UIButton>();
        var listener = go.GetComponent<UIEventListener>();
        if (uiButton != null || go.GetComponent<Button>() != null || (listener != null && listener.onClick != null))
            seen.Add(uiButton != null && (!uiButton.defaultColor.Equals(Color.white) || !uiButton.isEnabled) ? "[button dim]" : "[button]");
        if (go.GetComponent<UIInput>() != null)
            seen.Add("[input " + Quote(go.GetComponent<UIInput>().value) + "]");
        if (go.GetComponent<InputField>() != null)
            seen.Add("[input " + Quote(go.GetComponent<InputField>().text) + "]");
        if (go.GetComponent<Toggle>() != null)
            seen.Add(go.GetComponent<Toggle>().isOn ? "[x]" : "[ ]");
        var dropdown = go.GetComponent<Dropdown>();
        if (dropdown != null)
            seen.Add("[" + (dropdown.options.Count > dropdown.value ? dropdown.options[dropdown.value].text : "") + " v] " + string.Join(", ", dropdown.options.Select((o, i) => i + " " + o.text)));
        var movie = go.GetComponent<MoviePlayer>();
        if (movie != null)
            seen.Add(movie.play ? "[movie playing]" : "[movie stopped]");
        if (seen.Count > 0)
            output.WriteLine("  " + go.transform.GetPath() + ": " + string.Join(" ", seen));
        for (int i = 0; i < go.transform.childCount; i++)
            Show(go.transform.GetChild(i).gameObject, summedUp, dialog);
    }
}
