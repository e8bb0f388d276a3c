using UnityEngine;

/// <summary>
/// The help screen over the game, shown and hidden by the help buttons.
/// </summary>
public class HelpScreenHandle : Singleton<HelpScreenHandle>
{
    public GameObject HelpScreen;

    public void ToogleHelp()
    {
        HelpScreen.SetActive(!HelpScreen.activeSelf);
    }
}
