/*
 * Opens the credits from the main menu and checks their text and that Buttons is hidden. It then
 * closes them once with Escape and once by letting the scroll run out during "wait 90".
 */
using UnityEngine;
using Xunit;

public class MainMenuTests : SceneTest
{
    [Fact]
    public void CreditsOpenFromTheMenuAndCloseOnEscapeOrAtTheEndOfTheScroll()
    {
        Run("scene 01MainMenu", "click Credits", "show");
        Assert.Contains("Thank you for playing!", Output.ToString());
        Assert.Null(GameObject.Find("Buttons"));

        Run("key Escape");
        Assert.Null(GameObject.Find("CreditsPanel"));
        Assert.NotNull(GameObject.Find("Buttons"));

        Run("click Credits", "wait 90");
        Assert.Null(GameObject.Find("CreditsPanel"));
        Assert.NotNull(GameObject.Find("Buttons"));
    }
}
