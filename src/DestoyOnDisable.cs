/*
 * Whenever this object is disabled, passes its Animator to Recycle.
 */
using UnityEngine;

public class DestoyOnDisable : MonoBehaviour {
    void OnDisable() {
        GetComponent<Animator>().Recycle();
    }
}
