/*
 * Plays the click sound on click, and the hover sound only when the pointer enters, not when it
 * leaves.
 */
using UnityEngine;

public class UIButtonSound : MonoBehaviour
{
    public AudioClip HoverSound;
    public AudioClip ClickSound;

    void OnClick()
    {
        NGUITools.PlaySoundWithRandomPitch(ClickSound,1f);
    }


    void OnHover(bool isHover)
    {
        if(isHover)
            NGUITools.PlaySoundWithRandomPitch(HoverSound, 1f);
    }
}
