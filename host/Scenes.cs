using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The scenes, built in code as the scene files would hold them: one method a scene. A builder makes
/// the objects and adds the components; their inspector data comes from Resources/Data, the
/// references it leaves empty get blank objects, and Awake runs once the whole scene stands.
/// </summary>
public static partial class Scenes
{
    public const string First = "00Intro";

    /// <summary>In build order: the order numbers the scenes for OnLevelWasLoaded.</summary>
    public static void Register()
    {
        EngineHost.RegisterScene("00Intro", Intro);
        EngineHost.RegisterScene("01MainMenu", MainMenu);
        EngineHost.RegisterScene("02CharacterSelector", CharacterSelector);
        EngineHost.RegisterScene("03LoadingScene", LoadingScene);
        EngineHost.RegisterScene("04Game", Game);
        EngineHost.RegisterScene("05EndVideo1", EndVideo);
        EngineHost.RegisterScene("05EndVideo2", EndVideo);
        EngineHost.RegisterScene("Story Builder", StoryBuilder);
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
        Persistent<SaveGameManager>();
        Persistent<SteamHandle>();
        Persistent<AnalyticsManager>();
        Persistent<ParseHandle>();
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

    /// <summary>A manager that lives through scene loads: the first scene that needs it makes it (while
    /// no instance lives) and keeps it with DontDestroyOnLoad. Looked up, not read from Instance:
    /// AnalyticsManager's own Awake never sets it.</summary>
    static void Persistent<T>() where T : Component
    {
        if (Object.FindObjectOfType<T>() != null)
            return;
        var go = Make(typeof(T).Name);
        go.AddComponent<T>();
        Object.DontDestroyOnLoad(go);
    }

    /// <summary>The hero classes, weapons and trinkets, and CharacterManager, under which the heroes
    /// picked in the character selector travel into the game.</summary>
    static void HeroManagers()
    {
        Managers();
        Persistent<MainClassHolder>();
        Persistent<WeaponManager>();
        Persistent<TraitManager>();
        Persistent<CharacterManager>();
    }

    /// <summary>The managers of a scene on the hex grid (the game, the Story Builder): the persistent ones,
    /// then the scene's own, on one object.</summary>
    static GameObject HexManagers(string name, params System.Type[] types)
    {
        HeroManagers();
        Persistent<EncounterDatabase>();
        // GameSettings before the scene's own: the party's starting resources come from it. Kept: the
        // Story Builder names the encounter its test play forces.
        Persistent<GameSettings>();
        var managers = Make(name);
        foreach (var type in types)
            managers.AddComponent(type);
        return managers;
    }

    /// <summary>The scene's one tooltip box (MyToolTip), hidden until something shows it.</summary>
    static void Tooltip()
    {
        var tip = Make("Tooltip").AddComponent<MyToolTip>();
        tip.Box = Make("Box", tip.gameObject);
        tip.Label = Make("Text", tip.Box).AddComponent<UILabel>();
        tip.Box.SetActive(false);
    }

    /// <summary>The loading clouds; in a scene that is only a loading screen they cover it from the
    /// start and it moves on to nextScene.</summary>
    static LoadingCloudHandle LoadingClouds(string nextScene = null)
    {
        var handle = Make("LoadingClouds").AddComponent<LoadingCloudHandle>();
        handle.Clouds = Make("Clouds", handle.gameObject);
        Make("Label", handle.Clouds).AddComponent<UILabel>().text = "Loading...";
        handle.Clouds.SetActive(nextScene != null);
        handle.NextScene = nextScene;
        return handle;
    }

    static void Intro()
    {
        Managers();
        var video = Make("IntroVideo");
        video.AddComponent<MoviePlayer>().lengthSeconds = 15;
        video.AddComponent<PlayIntroVideo>();
    }

    static void MainMenu()
    {
        Managers();
        var menu = Make("MainMenu");
        menu.AddComponent<MenuMousePointer>();
        var handle = menu.AddComponent<MainMenuHandle>();
        var version = Make("Version", menu);
        version.AddComponent<UILabel>();
        version.AddComponent<VersionNumberDisplay>();

        var credits = Make("CreditsPanel");
        handle.Credits = credits.AddComponent<CreditsHandle>();
        var content = Make("Content", credits);
        handle.Credits.ContentRoot = content.AddComponent<RectTransform>();
        content.AddComponent<Rigidbody2D>().gravityScale = -1;
        Make("Text", content).AddComponent<Text>().text = "Credits\n\nThank you for playing!";
        credits.SetActive(false);

        handle.AreYouSure = AreYouSure(null);
        handle.AreYouSure.QuestionLabel.text = "Are you sure?";

        handle.Buttons = Make("Buttons", menu);
        Button("NewGame", handle.Buttons, "New game", go => handle.NewGame());
        Button("Continue", handle.Buttons, "Continue", go => handle.Continue());
        Button("StoryBuilder", handle.Buttons, "Story Builder", go => handle.StoryBuilder());
        Button("Credits", handle.Buttons, "Credits", go => handle.ShowCredits());
        Button("Quit", handle.Buttons, "Quit", go => handle.Quit());
    }

    /// <summary>The yes/no box (the main menu's quit, the Story Builder's questions), hidden until asked.</summary>
    static AreYouSureHandle AreYouSure(GameObject parent)
    {
        var box = Make("AreYouSure", parent);
        var sure = box.AddComponent<AreYouSureHandle>();
        sure.QuestionLabel = Make("Question", box).AddComponent<UILabel>();
        sure.YesButton = Button("Yes", box, "Yes");
        sure.NoButton = Button("No", box, "No");
        box.SetActive(false);
        return sure;
    }

    static void CharacterSelector()
    {
        HeroManagers();
        Tooltip();
        LoadingClouds();
        var screen = Make("CharacterSelector");
        Make("Title", screen).AddComponent<UILabel>().text = "Choose your two heroes";
        var hacked = Make("HackedText", screen);
        hacked.AddComponent<UILabel>().text = "This copy could not be verified: the hero picks are locked.";
        hacked.SetActive(false);
        var panel1 = HeroPanel("Player1", screen, true, hacked);
        var panel2 = HeroPanel("Player2", screen, false, hacked);
        panel1.OtherPanel = panel2;
        panel2.OtherPanel = panel1;

        var difficulty = Make("Difficulty", screen).AddComponent<DifficultySelection>();
        difficulty.Buttons = new[] { "Easy", "Normal", "Hard" }.Select(n => Button(n, difficulty.gameObject, n).GetComponent<UIButton>()).ToArray();
        difficulty.DisabledColor = new Color(0.5f, 0.5f, 0.5f);

        var start = Button("Start", screen, "Start");
        start.AddComponent<Animator>();
        var starter = start.AddComponent<CharacterSelecterStart>();
        starter.panel1 = panel1;
        starter.panel2 = panel2;
        starter.Difficulty = difficulty;
        Button("UnlockAll", screen, "Unlock all").AddComponent<UnlockAllButton>();
    }

    /// <summary>One player's picks: the selectors (frame with the pick's icon as its first child) open
    /// the panel's drop-down menu; stats, the attack powers and the move power show what the class
    /// and weapon give.</summary>
    static CharacterSelectionPanelController HeroPanel(string name, GameObject parent, bool isPlayer1, GameObject hacked)
    {
        var go = Make(name, parent);
        var panel = go.AddComponent<CharacterSelectionPanelController>();
        panel.IsPlayer1 = isPlayer1;
        panel.ClassSelector = Selector("Class", go);
        panel.WeaponSelector = Selector("Weapon", go);
        panel.SkillSelectors = Enumerable.Range(1, 3).Select(i => Selector("Power" + i, go)).ToArray();
        panel.TrinketSelectors = Enumerable.Range(1, 3).Select(i => Selector("Trinket" + i, go)).ToArray();
        panel.MovementSkill = Shown("Move", go);
        panel.WeaponSkills = Enumerable.Range(1, 3).Select(i => Shown("Attack" + i, go)).ToArray();
        var stats = Make("Stats", go);
        panel.Stats = new[] { "Attack", "Defense", "Crit", "Speed", "Initiative", "Health" }.Select(n => Make(n, stats).AddComponent<UILabel>()).ToArray();
        panel.CharacterAvatarPos = Make("Avatar", go).transform;
        panel.NameEnterLabel = Make("Name", go).AddComponent<UIInput>();
        panel.NameDice = Make("Dice", go).AddComponent<UI2DSprite>();
        panel.BackCatch = Make("BackCatch", go).AddComponent<UISprite>();
        panel.ClassSelect = Make("Menu", go).AddComponent<CharacterClassSelectionController>();
        panel.ClassSelect.gameObject.SetActive(false);
        panel.HackedText = hacked;
        return panel;
    }

    /// <summary>A picture that shows its tooltip (ShowTooltip) while hovered.</summary>
    static UI2DSprite Shown(string name, GameObject parent)
    {
        var sprite = Make(name, parent).AddComponent<UI2DSprite>();
        sprite.gameObject.AddComponent<ShowTooltip>();
        return sprite;
    }

    static UI2DSprite Selector(string name, GameObject parent)
    {
        var frame = Shown(name, parent);
        Make("Icon", frame.gameObject).AddComponent<UI2DSprite>();
        return frame;
    }

    /// <summary>The loading screen: clouds and a random tip, then the game loads.</summary>
    static void LoadingScene()
    {
        Managers();
        var clouds = LoadingClouds("04Game");
        var tip = Make("Tip", clouds.Clouds);
        tip.AddComponent<RandomToolTipGiver>().label = tip.AddComponent<UILabel>();
    }

    /// <summary>The game: the sea map, dialogs and battles are states of UIManager. The heroes arrive
    /// under CharacterManager's Player Group (or come from the save, or from BattleSetter's data); the
    /// hex grid's start places them and opens the portal's dialog, the saved run or a forced encounter.
    /// </summary>
    static void Game()
    {
        var managers = HexManagers("GameManagers", typeof(PartyManager), typeof(EncounterManager), typeof(TurnManager), typeof(BattleSetter),
            typeof(ConditionManager), typeof(IconListHolder), typeof(EnemyClassHolder), typeof(NpcClassHolder), typeof(AchievementManager),
            typeof(SteamAchievementsHandle), typeof(FXManager), typeof(MarkAnimationTrigger), typeof(BackgroundManager));
        var sound = managers.AddComponent<SoundManager>();
        sound.FXSource = managers.AddComponent<AudioSource>();
        sound.MapSource = Make("MapSound", managers).AddComponent<AudioSource>();
        managers.AddComponent<MusicManager>().Source = Make("Music", managers).AddComponent<AudioSource>();
        Make("Hexes").AddComponent<HexManager>();
        Make("Cameras").AddComponent<CameraHandles>().MapCameraHandle = Map();
        Tooltip();
        LoadingClouds();

        var ui = Make("UI").AddComponent<UIManager>();
        // The log is kept all the time and shown with the History key.
        var history = Make("History", ui.gameObject).AddComponent<HistoryHandle>();
        history.AllHistory = Make("Log", history.gameObject).AddComponent<UILabel>();
        history.AllHistory.gameObject.SetActive(false);
        ui.MapUI = MapHud(ui.gameObject);
        ui.DialogUI = DialogPanel(ui.gameObject);
        ui.BattleUI = Battle(ui.gameObject);
        ui.Trade = Shop(ui.gameObject);
        ui.CompanionSelect = CompanionSelect(ui.gameObject);
        ui.UpgradeMaster = Smith(ui.gameObject);
        var tutorial = ui.gameObject.AddComponent<TutorialHandle>();
        tutorial.RootofUI = ui.transform;
        tutorial.AlliencePanel = Make("AlliencePanel", ui.MapUI.gameObject).transform;
        ui.EndGameScreen = EndScreen(ui.gameObject);
        ui.Pause = Panel<PauseMenu>("Pause", ui.gameObject);
        Make("Title", ui.Pause.gameObject).AddComponent<UILabel>().text = "Paused";
        ui.Pause.ResumeButton = Button("ResumeButton", ui.Pause.gameObject, "Resume");
        var help = Make("Help", ui.gameObject).AddComponent<HelpScreenHandle>();
        help.HelpScreen = Make("Screen", help.gameObject);
        Make("Text", help.HelpScreen).AddComponent<UILabel>().text = "Sail with WASD or the mouse, Space spends Dust.\nLand on an island or meet a ship to talk.\nH shows the log.";
        help.HelpScreen.SetActive(false);
        // Errors show here until the UI state changes; the console's text box has no writer.
        var errors = Make("Errors", ui.gameObject);
        errors.AddComponent<ExceptionUILogging>().ExceptionLabel = errors.AddComponent<UILabel>();
        Make("Console", ui.gameObject).AddComponent<ConsolePrinter>();
        var tip = Make("ShipTooltip", ui.gameObject).AddComponent<ShipToolTipHandle>();
        tip.Box = Make("Box", tip.gameObject);
        tip.Label = Make("Text", tip.Box).AddComponent<UILabel>();
        tip.Box.SetActive(false);

        // The editor's tools: the class and power editor over the holders here, and the effects recorder,
        // switched off until its inspector switches it on.
        var modifier = Make("CharacterModifier").AddComponent<CharacterModifier>();
        modifier.ManagerLink = Object.FindObjectOfType<CharacterManager>();
        modifier.MainClassLink = Object.FindObjectOfType<MainClassHolder>();
        modifier.EnemyLink = managers.GetComponent<EnemyClassHolder>();
        Make("FXRecorder").AddComponent<FXRecorder>().enabled = false;

        // Only in a Story Builder test play: it removes itself otherwise.
        Button("BackToStoryMaker", ui.gameObject, "Back to the Story Builder").AddComponent<BackToStoryMaker>();
    }

    /// <summary>The end of a won run: the end video (05EndVideo1 the first time, unskippable; 05EndVideo2
    /// later, a second key skips it), then the end screen.</summary>
    static void EndVideo()
    {
        Managers();
        var video = Make("EndVideo");
        video.AddComponent<MoviePlayer>().lengthSeconds = 20;
        video.AddComponent<PlayEndGameVideo>().EndGameHandle = EndScreen(Make("UI"));
    }

    /// <summary>The end of a run: the heroes' tombstones and names, the score (and the mark of a new high
    /// score), what the run unlocked, and the way on: Restart or the main menu.</summary>
    static EndGameScreenHandle EndScreen(GameObject parent)
    {
        var end = Panel<EndGameScreenHandle>("EndGame", parent);
        var go = end.gameObject;
        go.AddComponent<AudioSource>();
        end.LeftGuy = Make("Tomb1", go).AddComponent<UI2DSprite>();
        end.RightGuy = Make("Tomb2", go).AddComponent<UI2DSprite>();
        end.DeadGuyNames = new[] { end.LeftGuy, end.RightGuy }.Select(x => Make("Name", x.gameObject).AddComponent<UILabel>()).ToArray();
        end.Score = Make("Score", go).AddComponent<UILabel>();
        end.HighScoreLabel = Make("HighScore", go).AddComponent<UILabel>();
        end.HighScoreLabel.text = "New high score!";
        end.HighScoreLabel.gameObject.SetActive(false);
        end.RewardRoot = Make("Rewards", go).transform;
        end.NoRewardObj = Make("NoReward", go);
        end.NoRewardObj.AddComponent<UILabel>().text = "Nothing new was unlocked.";
        end.Restart = Button("Restart", go, "Restart");
        end.MainMenu = Button("MainMenu", go, "Main menu");
        return end;
    }

    /// <summary>A screen of the game's UI that its state or a dialog opens; hidden until then.</summary>
    static T Panel<T>(string name, GameObject parent) where T : Component
    {
        var panel = Make(name, parent);
        panel.SetActive(false);
        return panel.AddComponent<T>();
    }

    /// <summary>The shop of a {Trade_} dialog: up to four upgrades of one kind for a hero's weapon, and
    /// a close button (the scene's button message calls the panel's DialogClicked).</summary>
    static UpgradeEnchantHandle Shop(GameObject parent)
    {
        var shop = Panel<UpgradeEnchantHandle>("Trade", parent);
        shop.Header = Make("Header", shop.gameObject).AddComponent<UILabel>();
        shop.Upgrades = Enumerable.Range(1, 4).Select(i => UpgradeButton("Option" + i, shop.gameObject)).ToArray();
        Button("Close", shop.gameObject, "Close", go => shop.SendMessage("DialogClicked", go));
        return shop;
    }

    /// <summary>An upgrade to buy (click it): its text, and its price while it can be bought (Buy) or
    /// not afforded (TooDear), or the mark that the weapon has it (Current).</summary>
    static UpgradeButtonHandle UpgradeButton(string name, GameObject parent)
    {
        var button = Make(name, parent).AddComponent<UpgradeButtonHandle>();
        button.Button = button.gameObject.AddComponent<BoxCollider2D>();
        button.Description = Make("Text", button.gameObject).AddComponent<UILabel>();
        button.CurrentFolder = Make("Current", button.gameObject);
        Make("Label", button.CurrentFolder).AddComponent<UILabel>().text = "On the weapon";
        button.SelectFolder = Make("Buy", button.gameObject);
        button.PriceLabel = Make("Price", button.SelectFolder).AddComponent<UILabel>();
        button.InsufficientFolder = Make("TooDear", button.gameObject);
        button.InsufPriceLabel = Make("Price", button.InsufficientFolder).AddComponent<UILabel>();
        button.SelectHover = Make("Hover", button.gameObject).AddComponent<UI2DSprite>();
        return button;
    }

    /// <summary>The companions to look for ({CompanionSelect}): a grid of slots (an open one takes a
    /// click), the chosen one's speed and powers, and Choose.</summary>
    static CompanionSelectHandle CompanionSelect(GameObject parent)
    {
        var select = Panel<CompanionSelectHandle>("CompanionSelect", parent);
        select.SummonRoot = Make("Grid", select.gameObject).transform;
        var powers = Make("Powers", select.gameObject);
        select.PowerIcons = Enumerable.Range(0, 8).Select(i => Make(i == 0 ? "Speed" : "Power" + i, powers).AddComponent<UI2DSprite>()).ToArray();
        select.PowerTooltipFields = select.PowerIcons.Select(x => x.gameObject).ToArray();
        select.ChooseButton = Button("Choose", select.gameObject, "Choose");
        return select;
    }

    /// <summary>The smith of an {Upgrade_} dialog: each hero (a copy of the model, or a tombstone, and a
    /// button to pick him), the picked hero's head and hilt upgrades, the enchantment on his weapon and
    /// the roll for another (Roll, then Accept), and Close.</summary>
    static UpgradeMasterHandle Smith(GameObject parent)
    {
        var smith = Panel<UpgradeMasterHandle>("UpgradeMaster", parent);
        var go = smith.gameObject;
        var heroes = new[] { Make("Hero1", go), Make("Hero2", go) };
        smith.CharPos = heroes.Select(x => Make("Model", x).transform).ToArray();
        smith.CharTombs = heroes.Select(x => Make("Tomb", x).AddComponent<UI2DSprite>()).ToArray();
        smith.CharButtons = heroes.Select(x => Button("Pick", x, "Pick").GetComponent<UIButton>()).ToArray();
        smith.Head = Make("Weapon", go).AddComponent<UpgradeHeadHandler>();
        smith.Head.HeadUpgrades = new[] { UpgradeButton("Head1", smith.Head.gameObject), UpgradeButton("Head2", smith.Head.gameObject) };
        smith.Head.HiltUpgrades = new[] { UpgradeButton("Hilt1", smith.Head.gameObject), UpgradeButton("Hilt2", smith.Head.gameObject) };
        var enchantment = Make("Enchantment", go);
        smith.EnchantmentBottom = Make("Current", enchantment).AddComponent<UILabel>();
        smith.EnchantmentTop = Make("Rolled", enchantment).AddComponent<UILabel>();
        smith.EnchantmentRoll = Make("Roll", enchantment).AddComponent<BoxCollider2D>();
        smith.RollButton = Make("Price", smith.EnchantmentRoll.gameObject);
        smith.EnchantementPrice = smith.RollButton.AddComponent<UILabel>();
        smith.RollButtonInsufficient = Make("TooDear", smith.EnchantmentRoll.gameObject);
        smith.EnchantementPriceInsf = smith.RollButtonInsufficient.AddComponent<UILabel>();
        smith.EnchantmentAccept = Button("Accept", enchantment, "Accept").GetComponent<UIButton>();
        smith.CloseButton = new[] { Button("Close", go, "Close").AddComponent<BoxCollider2D>() };
        return smith;
    }

    /// <summary>The sea map: its root (child 0) holds the islands, the ships, the player's ship, the
    /// portal and the map's camera, and is shown only while the map is open.</summary>
    static Camera Map()
    {
        var map = Make("Map").AddComponent<MapGenerator>();
        var root = Make("MapRoot", map.gameObject);
        map.IslandRoot = Make("Islands", root).transform;
        map.EnemyRoot = Make("Ships", root).transform;
        map.PortalSpawnAnim = Make("Portal", root).AddComponent<Animation>();
        var ship = Make("PlayerShip", root);
        ship.tag = "Ship";
        Make("Sprite", ship).AddComponent<SpriteRenderer>();
        ship.AddComponent<Rigidbody>().drag = 4;
        ship.AddComponent<SphereCollider>().radius = 0.3f;
        ship.AddComponent<SlowMoSoundHandle>().Sources.Add(ship.AddComponent<AudioSource>());
        ship.AddComponent<PlayerShipHandle>().DustEmition = ship.AddComponent<ParticleSystem>();
        var camera = Make("MapCamera", root);
        camera.AddComponent<MapFollowCamera>();
        // Hidden in the scene: MapGenerator's Awake turns it on once so that its objects wake.
        root.SetActive(false);
        return camera.AddComponent<Camera>();
    }

    /// <summary>The map's HUD: the flying resource texts, the quest arrows and the party's heads (name,
    /// health, heal one / heal all, the food packet, the sheet), with the options and help buttons.</summary>
    static MapUIHandle MapHud(GameObject parent)
    {
        var hud = Panel<MapUIHandle>("MapUI", parent);
        hud.FlyingTextRoot = Make("FlyingTexts", hud.gameObject).transform;
        hud.QuestArrowRoot = Make("QuestArrows", hud.gameObject).transform;
        var heads = Make("Heads", hud.gameObject).AddComponent<MapCharacterHeadHandle>();
        const int slots = 4;
        heads.Names = new UILabel[slots];
        heads.Healths = new UILabel[slots];
        heads.HealOne = new BoxCollider2D[slots];
        heads.HealAll = new BoxCollider2D[slots];
        heads.FoodPacket = new GameObject[slots];
        heads.ProfilePic = new UITexture[slots];
        heads.Stones = new Transform[slots];
        heads.HealthSliders = new UISlider[slots];
        heads.SheetControls = new SheetController[slots];
        heads.Wings = new GameObject[slots];
        heads.CompanionStones = new BoxCollider2D[slots - 2];
        for (int i = 0; i < slots; i++)
        {
            var slot = Make("Slot" + (i + 1), heads.gameObject);
            heads.Stones[i] = Make("Stone", slot).transform;
            var stone = heads.Stones[i].gameObject;
            heads.Names[i] = Make("Name", stone).AddComponent<UILabel>();
            heads.Healths[i] = Make("Health", stone).AddComponent<UILabel>();
            // The food packet shows while the member can eat; its buttons heal.
            heads.FoodPacket[i] = Make("Food", stone);
            heads.HealOne[i] = Make("HealOne", heads.FoodPacket[i]).AddComponent<BoxCollider2D>();
            heads.HealAll[i] = Make("HealAll", heads.FoodPacket[i]).AddComponent<BoxCollider2D>();
            // Over the face, the hero's sheet opens.
            heads.ProfilePic[i] = Make("Face", stone).AddComponent<UITexture>();
            heads.SheetControls[i] = heads.ProfilePic[i].gameObject.AddComponent<SheetController>();
            heads.SheetControls[i].Sheet = Make("Sheet", heads.ProfilePic[i].gameObject);
            heads.SheetControls[i].SheetLabel = Make("Text", heads.SheetControls[i].Sheet).AddComponent<UILabel>();
            heads.HealthSliders[i] = Make("HealthBar", stone).AddComponent<UISlider>();
            Make("Back", heads.HealthSliders[i].gameObject).AddComponent<UI2DSprite>();
            Make("Fill", heads.HealthSliders[i].gameObject).AddComponent<UI2DSprite>();
            heads.Wings[i] = Make("Wings", stone);
            if (i >= 2)
                heads.CompanionStones[i - 2] = slot.AddComponent<BoxCollider2D>();
        }
        heads.OptionsButton = Make("Options", heads.gameObject).AddComponent<BoxCollider2D>();
        heads.AltButton = Make("Help", heads.gameObject).AddComponent<BoxCollider2D>();
        return hud;
    }

    /// <summary>The dialog: the story text, the party's resources, and eight choice bubbles that attach
    /// to the party member who makes the choice (a bubble: its animator, a spine of two sprites, the
    /// icon in a frame, its sparkle).</summary>
    static DialogManager DialogPanel(GameObject parent)
    {
        var dialog = Panel<DialogManager>("Dialog", parent);
        dialog.DialogRoot = Make("Window", dialog.gameObject);
        dialog.StoryLabel = Make("Story", dialog.DialogRoot).AddComponent<UILabel>();
        var resources = Make("Resources", dialog.DialogRoot);
        dialog.Fragment = Make("Frag", resources).AddComponent<UILabel>();
        dialog.Food = Make("Food", resources).AddComponent<UILabel>();
        dialog.Dust = Make("Dust", resources).AddComponent<UILabel>();
        dialog.Rune = Make("Rune", resources).AddComponent<UILabel>();
        dialog.AuthorRoot = Make("Author", dialog.DialogRoot);
        dialog.AuthorLabel = Make("Label", dialog.AuthorRoot).AddComponent<UILabel>();
        // The reward boxes line up under the story; a speaker's words stand beside the speaker.
        dialog.RewardPlace = Make("Rewards", dialog.DialogRoot).transform;
        dialog.EnemyDialogRoot = Make("Speaker", dialog.gameObject).transform;
        dialog.EnemyDialogLabel = Make("Text", dialog.EnemyDialogRoot.gameObject).AddComponent<UILabel>();
        dialog.EnemyDialogRootREV = Make("SpeakerLeft", dialog.gameObject).transform;
        dialog.EnemyDialogLabelREV = Make("Text", dialog.EnemyDialogRootREV.gameObject).AddComponent<UILabel>();
        var bubbles = Make("Choices", dialog.gameObject);
        const int count = 8;
        dialog.DialogSprites = new UI2DSprite[count];
        dialog.DialogCharAttachs = new Transform[count];
        dialog.DialogFX = new ParticleSystem[count];
        for (int i = 0; i < count; i++)
        {
            var bubble = Make("Choice" + (i + 1), bubbles);
            bubble.AddComponent<Animator>();
            dialog.DialogCharAttachs[i] = bubble.transform;
            dialog.DialogFX[i] = bubble.AddComponent<ParticleSystem>();
            var spine = Make("Spine", bubble);
            Make("Left", spine).AddComponent<UI2DSprite>();
            Make("Right", spine).AddComponent<UI2DSprite>();
            dialog.DialogSprites[i] = Make("Icon", Make("Frame", bubble)).AddComponent<UI2DSprite>();
        }
        return dialog;
    }
}
