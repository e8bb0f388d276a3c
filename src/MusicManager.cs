using UnityEngine;

/// <summary>
/// The music: GoToIsland switches to the island music when the party lands.
/// </summary>
public class MusicManager : Singleton<MusicManager>
{
    public AudioSource Source;
    public AudioClip IslandMusic;

    public void GoToIsland()
    {
        Source.clip = IslandMusic;
        Source.Play();
    }
}
