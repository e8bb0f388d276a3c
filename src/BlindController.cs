/*
 * Fades a vignette, blur and chromatic-aberration effect in and out to show the player going
 * blind. Start stores the strengths set on the effect as full targets and zeroes them. GoBlind
 * records the wanted state and starts a coroutine that scales all three strengths by linear
 * progress each frame. An older coroutine stops as soon as isBlind no longer matches its own
 * direction.
 */
using System.Collections;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

public class BlindController : Singleton<BlindController> {

    public VignetteAndChromaticAberration BlindEffect;
    public float duration = 0.7f;// how long it takes to go from clean to blind and back 

    float intensity;
    float blur;
    float chrom;
    bool isBlind;

    private void Start()
    {
        intensity = BlindEffect.intensity;
        blur = BlindEffect.blur;
        chrom = BlindEffect.chromaticAberration;
        BlindEffect.intensity = 0f;
        BlindEffect.blur = 0f;
        BlindEffect.chromaticAberration = 0f;
    }



	public void GoBlind(bool blind)
    {
        // Repeated calls with the same state start no extra coroutine.
        if (isBlind == blind)
            return;
        isBlind = blind;
        StartCoroutine(SetBlind(blind));
    }

    IEnumerator SetBlind(bool blind)
    {
        if (blind)
            BlindEffect.enabled = true;

        float startTime = Time.time;

        while (true)
        {
            yield return new WaitForEndOfFrame();
            if (blind != isBlind)//blind status changed
                yield break;

            // With duration 0.7, at 0.35 s in progress is 0.5, so each strength sits at half its
            // stored value.
            float progress = (Time.time - startTime) / duration;
            if (progress > 1f)
                progress = 1f;

            float targetProgress = blind ? progress : 1f - progress;
            BlindEffect.intensity = intensity * targetProgress;
            BlindEffect.blur = blur * targetProgress;
            BlindEffect.chromaticAberration = chrom * targetProgress;
            if (progress == 1f)
            {
                if (!blind)
                    BlindEffect.enabled = false;
                yield break;
            }
        }
    }
}
