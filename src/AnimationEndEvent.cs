/*
 * Raises AnimationComplete when AnimationDone is called, and does nothing when no handler is
 * subscribed.
 */
using UnityEngine;

public class AnimationEndEvent : MonoBehaviour
{
    public event EventManager.EventHandler AnimationComplete;


    public void AnimationDone()
    {
        if(AnimationComplete!=null)
        {
            AnimationComplete.Invoke();
        }
    }
}
