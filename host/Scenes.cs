using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The scenes, built in code as the scene files would hold them: one method a scene. A builder makes
/// the objects and adds the components; their inspector data comes from Resources/Data, the
/// references it leaves empty get blank objects, and Awake runs once the whole scene stands.
/// </summary>
public static class Scenes
{
    public const string First = "00Intro";

    /// <summary>In build order: the order numbers the scenes for OnLevelWasLoaded.</summary>
    public static void Register()
    {
        EngineHost.RegisterScene("00Intro", Intro);
        EngineHost.RegisterScene("01MainMenu", MainMenu);
    }

    static GameObject Make(string name, GameObject parent = null)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent == null ? null : parent.transform, false);
        return go;
    }

    /// <summary>
    /// The managers that outlive their scene (saves, Steam, analytics, error reports): every builder
    /// calls this first, and only the first scene played makes them. They wake in this order, before the
    /// scene's own objects, which read the saves.
    /// </summary>
    static void Managers()
    {
        Keep<SaveGameManager>();
        Keep<SteamHandle>();
        Keep<AnalyticsManager>();
        Keep<ParseHandle>();
    }

    /// <summary>Looked up, not read from Instance: AnalyticsManager's own Awake never sets it.</summary>
    static void Keep<T>() where T : MonoBehaviour
    {
        if (Object.FindObjectOfType<T>() != null)
            return;
        var go = Make(typeof(T).Name);
        go.AddComponent<T>();
        Object.DontDestroyOnLoad(go);
    }

    /// <summary>An NGUI button with a caption; the scene's wiring goes to onClick.</summary>
    static GameObject Button(string name, GameObject parent, string caption, UIEventListener.VoidDelegate onClick = null)
    {
        var go = Make(name, parent);
        go.AddComponent<UIButton>();
        go.AddComponent<UIButtonSound>();
        Make("Label", go).AddComponent<UILabel>().text = caption;
        if (onClick != null)
            UIEventListener.Get(go).onClick += onClick;
        return go;
    }

    static void Intro()
    {
        Managers();
        var video = Make("IntroVideo");
        video.AddComponent<MoviePlayer>().lengthSeconds = 15;
        video.AddComponent<PlayIntroVideo>();
    }

    /// <summary>The menu has no controller in the code: its buttons call what the scene wired.</summary>
    static void MainMenu()
    {
        Managers();
        var menu = Make("MainMenu");
        menu.AddComponent<MenuMousePointer>();
        var version = Make("Version", menu);
        version.AddComponent<UILabel>();
        version.AddComponent<VersionNumberDisplay>();

        var credits = Make("CreditsPanel");
        var creditsHandle = credits.AddComponent<CreditsHandle>();
        var content = Make("Content", credits);
        creditsHandle.ContentRoot = content.AddComponent<RectTransform>();
        content.AddComponent<Rigidbody2D>().gravityScale = -1;
        Make("Text", content).AddComponent<Text>().text = "Credits\n\nThank you for playing!";
        credits.SetActive(false);

        var areYouSure = Make("AreYouSure");
        var sure = areYouSure.AddComponent<AreYouSureHandle>();
        Make("Question", areYouSure).AddComponent<UILabel>().text = "Are you sure?";
        sure.YesButton = Button("Yes", areYouSure, "Yes");
        sure.NoButton = Button("No", areYouSure, "No");
        areYouSure.SetActive(false);

        var buttons = Make("Buttons", menu);
        Button("NewGame", buttons, "New game", go => Application.LoadLevel("02CharacterSelector"));
        Button("Continue", buttons, "Continue", go => Application.LoadLevel("03LoadingScene"));
        Button("StoryBuilder", buttons, "Story Builder", go => Application.LoadLevel("Story Builder"));
        Button("Credits", buttons, "Credits", go =>
        {
            buttons.SetActive(false);
            creditsHandle.ShowCredits(() => buttons.SetActive(true));
        });
        Button("Quit", buttons, "Quit", go => sure.CheckYesNo(yes =>
        {
            if (yes)
                Application.Quit();
        }));
    }
}
