/*
 * Plays a random thunder clip at a random pitch between 0.8 and 1.2, then schedules itself again
 * after a random delay between MinDuration and MaxDuration seconds.
 */
using UnityEngine;

public class RandomLightning : MonoBehaviour
{
    public AudioClip[] Lightnings;

    public AudioSource source;

    public float MinDuration = 5f, MaxDuration = 15f;

    private void Start()
    {
        Invoke("PlayLight", Random.Range(MinDuration, MaxDuration));
    }

    void PlayLight()
    {
        source.pitch = Random.Range(0.8f, 1.2f);
        source.PlayOneShot(MyExtensions.RandomItem(Lightnings));
        Invoke("PlayLight", Random.Range(MinDuration, MaxDuration));
    }
}
