using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// The loading screen: clouds that close over the screen while a scene or a map is loaded, and
/// open again when it is done. ScreenIsBlack is raised (and the caller's action run) once the
/// screen is covered. Where the scene is only a loading screen (NextScene set, as in 03LoadingScene)
/// it moves on to that scene.
/// </summary>
public class LoadingCloudHandle : Singleton<LoadingCloudHandle>
{
    /// <summary>
    /// Seconds, in real time, that the clouds take to close.
    /// </summary>
    public static float AnimationDuration = 1f;
    public static event EventManager.EventHandler ScreenIsBlack;

    public GameObject Clouds;
    public string NextScene;

    private IEnumerator Start()
    {
        if (string.IsNullOrEmpty(NextScene))
            yield break;
        // The loading screen shows at least as long as the clouds take.
        yield return new WaitForSeconds(AnimationDuration * Time.timeScale);
        yield return Application.LoadLevelAsync(NextScene);
    }

    public void GoToBlack(Action onBlack)
    {
        StopAllCoroutines();
        StartCoroutine(Cover(AnimationDuration, onBlack));
    }

    public void ShowLoadingScreenFast()
    {
        StopAllCoroutines();
        StartCoroutine(Cover(AnimationDuration / 2, null));
    }

    public void GoBlackNow()
    {
        StopAllCoroutines();
        StartCoroutine(Cover(0, null));
    }

    public void EndLoading()
    {
        StopAllCoroutines();
        Clouds.SetActive(false);
    }

    private IEnumerator Cover(float time, Action onBlack)
    {
        Clouds.SetActive(true);
        if (time > 0)
        {
            // Scaled by timeScale so that slow motion does not slow the clouds.
            yield return new WaitForSeconds(time * Time.timeScale);
        }
        if (ScreenIsBlack != null)
            ScreenIsBlack();
        if (onBlack != null)
            onBlack();
    }
}
