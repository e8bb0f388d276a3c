using UnityEngine;

/// <summary>
/// The main menu's buttons: a new game, the saved run, the Story Builder, the credits and quitting.
/// </summary>
public class MainMenuHandle : MonoBehaviour
{
    public GameObject Buttons;
    public CreditsHandle Credits;
    public AreYouSureHandle AreYouSure;

    public void NewGame()
    {
        Application.LoadLevel("02CharacterSelector");
    }

    public void Continue()
    {
        Application.LoadLevel("03LoadingScene");
    }

    public void StoryBuilder()
    {
        Application.LoadLevel("Story Builder");
    }

    /// <summary>
    /// The buttons hide while the credits roll and come back when they close.
    /// </summary>
    public void ShowCredits()
    {
        Buttons.SetActive(false);
        Credits.ShowCredits(() => Buttons.SetActive(true));
    }

    public void Quit()
    {
        AreYouSure.CheckYesNo(yes =>
        {
            if (yes)
                Application.Quit();
        });
    }
}
