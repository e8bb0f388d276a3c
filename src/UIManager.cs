using System;
using UnityEngine;

/// <summary>
/// The game scene's UI. One state is shown at a time: the sea map (with its HUD), a dialog or a
/// battle; ChangeToState closes the panels of the others, opens its own and tells UIChanged. The
/// loading clouds, the mouse cursor and the end screen go through here too.
/// </summary>
public class UIManager : Singleton<UIManager>
{
    public enum GameState
    {
        Map,
        Dialog,
        Battle
    }

    public static GameState CurrentState;
    public static event Action<GameState> UIChanged;

    public BattleUIManager BattleUI;
    public DialogManager DialogUI;
    public MapUIHandle MapUI;
    public EndGameScreenHandle EndGameScreen;
    public CompanionSelectHandle CompanionSelect;
    public UpgradeMasterHandle UpgradeMaster;
    public UpgradeEnchantHandle Trade;
    public PauseMenu Pause;
    /// <summary>
    /// One cursor per MouseType, in its order.
    /// </summary>
    public Texture2D[] MouseCursors;

    /// <summary>
    /// Shows the loading clouds (at once when there is nothing to hide yet, else with their quick
    /// cover animation) or, when loading is over, takes them away.
    /// </summary>
    public static void LoadingScene(bool show, bool animated)
    {
        var clouds = Singleton<LoadingCloudHandle>.Instance;
        if (!show)
            clouds.EndLoading();
        else if (animated)
            clouds.ShowLoadingScreenFast();
        else
            clouds.GoBlackNow();
    }

    public void ChangeToState(GameState state)
    {
        if (state != GameState.Dialog)
            DialogUI.CloseUI();
        if (state != GameState.Battle)
            BattleUI.CloseUI();
        if (state != GameState.Map)
            SingletonWithFullInspector<MapGenerator>.Instance.CloseMap();
        MapUI.gameObject.SetActive(state == GameState.Map);

        if (state == GameState.Map)
        {
            SingletonWithFullInspector<MapGenerator>.Instance.OpenMap();
            Singleton<SoundManager>.Instance.MapSoundsTo(true);
        }
        else if (state == GameState.Dialog)
            DialogUI.OpenUI();
        else
            BattleUI.OpenUI();
        if (state != GameState.Dialog)
        {
            // Hidden once its slide-out is over, in real time, after the map's slow motion has begun
            // (or sooner, when the loading clouds are black).
            DialogUI.Invoke("CloseHelper", 2f * Time.timeScale);
        }

        CurrentState = state;
        // The run goes on in this state after a restart (Continue).
        SaveGameManager.SaveCurrentGameState(state);
        if (UIChanged != null)
            UIChanged(state);
    }

    public void SetMouseType(MouseType type)
    {
        Cursor.SetCursor(MouseCursors[(int)type], Vector2.zero, CursorMode.Auto);
    }

    public void ShowGameEnd(bool hasWon)
    {
        EndGameScreen.OpenGameEndScreen(hasWon);
    }
}
