using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Slows the sea map's sounds (the ship, the weather) along with the map's slow motion while the
/// ship stands still.
/// </summary>
public class SlowMoSoundHandle : MonoBehaviour
{
    public List<AudioSource> Sources = new List<AudioSource>();
    public float SlowPitch = 0.5f;

    public void GoSlowMo(bool slow)
    {
        foreach (var source in Sources)
        {
            source.pitch = slow ? SlowPitch : 1f;
        }
    }
}
