/*
 * Plays the movie on this object's MoviePlayer with the cursor hidden, then restores the cursor,
 * calls EndGameHandle.AfterVideoCall and destroys itself, either on a timer or on a second key
 * press.
 */
using UnityEngine;
using System.Collections;

public class PlayEndGameVideo : MonoBehaviour {

    MoviePlayer player;
    public EndGameScreenHandle EndGameHandle;
    bool pressedOnce;

    IEnumerator Start()
    {
        Cursor.visible = false;
        player = GetComponent<MoviePlayer>();
        yield return null;
        player.play = true;
        yield return new WaitForSeconds(1);
        // With the one-second wait above, this fires about 0.1 s before the movie ends, e.g. 9.9 s
        // after play starts for a 10 s clip.
        Invoke("GoToNext", player.lengthSeconds - 1.1f);
    }

    void Update()
    {
        if (Application.loadedLevelName == "05EndVideo2" && Input.anyKeyDown)
        {
            if (pressedOnce)
            {
                CancelInvoke("GoToNext");
                GoToNext();
            }
            else
                pressedOnce = true;
        }
    }

    void GoToNext()
    {
        Cursor.visible = true;
        EndGameHandle.AfterVideoCall();
        Destroy(gameObject);
    }

}
