using UnityEngine;

/// <summary>
/// Drives a character's model: each call sets a parameter of the model's Animator. The "stop"
/// bool holds the model still once a move ends; a new move clears it.
/// </summary>
public class CharAnimationControl : MonoBehaviour
{
    static readonly string[] Triggers = { "dodge", "move", "powerDamage", "powerDone", "pull", "push", "takeDamage" };

    public Animator AttachedAnimator;

    private string lastPowerTrigger;

    public void DoPowerAnimation(string trigger)
    {
        lastPowerTrigger = trigger;
        AttachedAnimator.SetTrigger(trigger);
    }

    public void DodgeTrigger()
    {
        AttachedAnimator.SetTrigger("dodge");
    }

    public void MoveTrigger()
    {
        Move("move");
    }

    public void PushTrigger()
    {
        Move("push");
    }

    public void PullTrigger()
    {
        Move("pull");
    }

    public void StopTrigger()
    {
        AttachedAnimator.SetBool("stop", true);
    }

    public void PowerDamageTrigger()
    {
        AttachedAnimator.SetTrigger("powerDamage");
    }

    public void PowerDoneTrigger()
    {
        AttachedAnimator.SetTrigger("powerDone");
    }

    public void TakeDamageTrigger()
    {
        AttachedAnimator.SetTrigger("takeDamage");
    }

    /// <summary>
    /// Drops every trigger still waiting, so a new action starts clean.
    /// </summary>
    public void ResetAll()
    {
        foreach (var trigger in Triggers)
        {
            AttachedAnimator.ResetTrigger(trigger);
        }
        if (lastPowerTrigger != null)
        {
            AttachedAnimator.ResetTrigger(lastPowerTrigger);
        }
    }

    private void Move(string trigger)
    {
        AttachedAnimator.SetBool("stop", false);
        AttachedAnimator.SetTrigger(trigger);
    }
}
