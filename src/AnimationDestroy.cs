/*
 * Hooks that recycle this object's Animator or deactivate the whole object.
 */
using UnityEngine;

public class AnimationDestroy : MonoBehaviour {

    public void DestroyAnimator() {
        GetComponent<Animator>().Recycle();
    }

    public void DisableAnimator() {
        gameObject.SetActive(false);
    }
}
