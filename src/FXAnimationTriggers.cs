/*
 * Relays trigger calls to listeners: DamageApply raises DamageEvent and FxClear raises
 * AttackDoneEvent. The other two methods start slow motion at 0.2 through FXManager and stop it.
 */
using UnityEngine;

public class FXAnimationTriggers : MonoBehaviour {

    public event EventManager.EventHandler AttackDoneEvent;
    public event EventManager.EventHandler DamageEvent;

    public void DamageApply() {
        if (DamageEvent != null) DamageEvent();
    }

    public void FxClear() {
        if (AttackDoneEvent != null) AttackDoneEvent();
    }

    public void StartSlowMo() {
        FXManager.StartSlowMo(0.2f);
    }

    public void EndSlowMo() {
        FXManager.StopSlowMo();
    }

}
