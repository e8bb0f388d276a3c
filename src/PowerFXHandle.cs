using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// A spell effect played where a power lands. Its hit comes at once; it ends one frame later,
/// when its end callback runs (the callers recycle or destroy it there).
/// </summary>
public class PowerFXHandle : MonoBehaviour
{
    public void CastSpell(Action onHit, Action onEnd)
    {
        if (onHit != null)
        {
            onHit();
        }
        SetEndCallback(onEnd);
    }

    public void SetEndCallback(Action onEnd)
    {
        StartCoroutine(EndNextFrame(onEnd));
    }

    /// <summary>
    /// Plays on the target, following it, and is destroyed when it ends.
    /// </summary>
    public void ExecuteOnTargetThenDestoy(Transform target)
    {
        transform.SetParent(target, false);
        SetEndCallback(() => Destroy(gameObject));
    }

    private IEnumerator EndNextFrame(Action onEnd)
    {
        yield return null;
        if (onEnd != null)
        {
            onEnd();
        }
    }
}
