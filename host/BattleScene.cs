using System.Linq;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

/// <summary>
/// The battle's HUD in 04Game (BattleUIManager, hidden until a battle): the turn bar of profiles at
/// the top, the power buttons of the three phases (a group each) with the skip button, options, help
/// and the condition list, and the roots of the health bars and the flying numbers. Its prefabs and
/// sprites come from Data/BattleUIManager.json.
/// </summary>
public static partial class Scenes
{
    static BattleUIManager Battle(GameObject parent)
    {
        // A blinded hero's turn darkens the view: the vignette on the cameras.
        var cameras = Object.FindObjectOfType<CameraHandles>().gameObject;
        cameras.AddComponent<BlindController>().BlindEffect = cameras.AddComponent<VignetteAndChromaticAberration>();
        var battle = Panel<BattleUIManager>("Battle", parent);
        var go = battle.gameObject;
        battle.TopBar = Make("TopBar", go).AddComponent<TopBarGUIHandle>();
        battle.TopBar.LeftBar = Make("Left", battle.TopBar.gameObject).transform;
        battle.TopBar.RightBar = Make("Right", battle.TopBar.gameObject).transform;
        battle.HealthBarRoot = Make("HealthBars", go).transform;
        battle.FlyingTextRoot = Make("FlyingTexts", go).transform;
        battle.PowersBar = Make("Powers", go);
        // A phase's group: its first move button is the plain move, the others the character's powers.
        battle.MoveGroup = Make("Move", battle.PowersBar);
        battle.MoveButtons = new[] { "Walk", "Move1", "Move2" }.Select(n => PowerButton(n, battle.MoveGroup)).ToArray();
        battle.MiscGroup = Make("Utility", battle.PowersBar);
        battle.MiscButtons = Enumerable.Range(1, 3).Select(i => PowerButton("Utility" + i, battle.MiscGroup)).ToArray();
        battle.AttackGroup = Make("Attack", battle.PowersBar);
        battle.AttackButtons = Enumerable.Range(1, 3).Select(i => PowerButton("Attack" + i, battle.AttackGroup)).ToArray();
        battle.SkipTurnButtons = new[] { Button("Skip", battle.PowersBar, "Skip phase").GetComponent<UIButton>() };
        battle.OptionsButton = Button("Options", go, "Options").GetComponent<UIButton>();
        battle.UIHideButton = Button("Help", go, "Help").GetComponent<UIButton>();
        Button("ConditionList", go, "Conditions").AddComponent<OpenConditionList>();
        // A critical hit flashes the screen; its animation hides it again.
        var splash = Make("CritSplash", go);
        splash.AddComponent<Animator>().clipEvents[""] = new[] { "DisableAnimator@0.5" };
        splash.AddComponent<AnimationDestroy>();
        splash.SetActive(false);
        battle.CritSplashSprites = new[] { splash };
        return battle;
    }

    /// <summary>A power button: its cooldown (rounds left, shown while it is not ready) and the power's icon.</summary>
    static UIButton PowerButton(string name, GameObject parent)
    {
        var button = Make(name, parent).AddComponent<UIButton>();
        Make("CoolDown", button.gameObject).AddComponent<UILabel>();
        Make("Icon", button.gameObject).AddComponent<UI2DSprite>();
        return button;
    }
}
