/*
 * Slows Unity's global time and restores it, with the static calls going through the singleton
 * instance. A static flag keeps repeated start or stop calls from stacking. Awake must run first
 * so the restore values exist.
 */
using UnityEngine;

public class FXManager : Singleton<FXManager> {

    private static bool _slowMoMode;
    public float SlowMoSpeed = 0.2f;
    public float SlowMoFade = 1.0f;
    private float _startTimeScale;
    private float _startfixedDeltaTime;

    protected override void Awake () {
        base.Awake();
        // Captured once here; StopSlowMo returns to these values, not to whatever was set later.
        _startTimeScale = Time.timeScale;
        _startfixedDeltaTime = Time.fixedDeltaTime;
    }

    public static void StartSlowMo (float speed = 0.2f) {
        if (!_slowMoMode) {
            Instance.SlowMoSpeed = speed;
            Instance.HandleSlowMo(true);
        }
    }

    public static void StopSlowMo ( ) {
        if (_slowMoMode) {
            Instance.HandleSlowMo (false);
        }
    }

    void HandleSlowMo (bool turnOn) {
        if (turnOn) {
            _slowMoMode = true;
            Time.timeScale = SlowMoSpeed;
            // The guard in StartSlowMo means this division runs once per slow-mo period, so 0.02
            // becomes 0.004.
            Time.fixedDeltaTime /= 5;
        }
        else {
            _slowMoMode = false;
            Time.timeScale = _startTimeScale;
            Time.fixedDeltaTime = _startfixedDeltaTime;
        }
    }
}
