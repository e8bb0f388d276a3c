/*
 * The first Space in the intro keeps the scene. The second loads 01MainMenu and stores
 * VideoWatched as 7.
 */
using UnityEngine;
using Xunit;

public class IntroTests : SceneTest
{
    [Fact]
    public void OnTheFirstRunTheSecondKeyPressSkipsToTheMainMenu()
    {
        Run("scene 00Intro", "key Space");
        Assert.Equal("00Intro", Application.loadedLevelName);

        Run("key Space");

        Assert.Equal("01MainMenu", Application.loadedLevelName);
        Assert.Equal(7, PlayerPrefs.GetInt("VideoWatched", -1));
    }
}
