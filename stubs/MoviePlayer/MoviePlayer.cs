// Stand-in for the MoviePlayer video plug-in: a movie "plays" on the frame clock for lengthSeconds;
// no picture or sound.
using UnityEngine;

public class MoviePlayer : MonoBehaviour
{
    public bool play;
    public float lengthSeconds;
    public float videoTime;

    void Update()
    {
        if (!play)
            return;
        videoTime += Time.deltaTime;
        if (videoTime >= lengthSeconds)
            play = false;
    }
}
