using UnityEngine;

/// <summary>
/// The pause menu. While it is open the game clock stands still and IsPaused keeps the map, the
/// dialogs and the hexes from taking input; closing it (the options button again, or Resume)
/// gives back the time scale it found.
/// </summary>
public class PauseMenu : MonoBehaviour
{
    public static bool IsPaused;

    public GameObject ResumeButton;
    private float timeScaleBefore = 1;

    private void Start()
    {
        UIEventListener.Get(ResumeButton).onClick += go => SwitchPause();
    }

    public void SwitchPause()
    {
        IsPaused = !IsPaused;
        if (IsPaused)
        {
            timeScaleBefore = Time.timeScale;
            Time.timeScale = 0;
        }
        else
        {
            Time.timeScale = timeScaleBefore;
        }
        gameObject.SetActive(IsPaused);
    }
}
