/*
 * Plays the intro movie while loading the main menu scene in the background, holding activation
 * until the movie nears its end or the player skips. The first run on a machine needs two key
 * presses to skip; later runs need one.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PlayIntroVideo : MonoBehaviour
{
    public static bool HasFinishedVideo = false;
    MoviePlayer player;

    bool firstTime = false;
    private AsyncOperation LevelLoad;

    private bool pressedOnce = false;

    IEnumerator Start()
    {
        Debug.Log("Build " + GameSettings.RetrieveLinkerTimestamp());

        Debug.Log("什么可以改变一个人的本质？");

        player = GetComponent<MoviePlayer>();
        yield return null;

        Cursor.visible = false;

        player.play = true;

        yield return new WaitForSeconds(1f);

        // Scheduled one second after playback starts, so the scene switch comes about 2.1 seconds
        // before the movie's full length.
        Invoke("GoToNext", player.lengthSeconds - 3.1f);

        LevelLoad = Application.LoadLevelAsync("01MainMenu");
        LevelLoad.allowSceneActivation = false;

        LevelLoad.priority = 0;

        // The preference is -1 only when it was never stored, so only the first run counts as
        // first time; it is then set so later runs skip on one press.
        firstTime = PlayerPrefs.GetInt("VideoWatched",-1) == -1;
       PlayerPrefs.SetInt("VideoWatched", 7);
    }

    bool isLoading = false;

    void Update()
    {
        // Keys are ignored before the load has started and once loading has begun.
        if (!isLoading && Input.anyKeyDown && LevelLoad != null)
        { 
            if(firstTime)
            {
                if (pressedOnce)
                    LoalLevel();
                else
                    pressedOnce = true;
            }
            else
                LoalLevel();
        }
    }

    void GoToNext()
    {
        HasFinishedVideo = true;

        gameObject.SetActive(false);

        LoalLevel();
    }

    void LoalLevel()
    {
        isLoading = true;

        print("Intro Movie end loading level.");

        LevelLoad.allowSceneActivation = true;
		LevelLoad.priority = 4;
        Cursor.visible = true;
    }
}
