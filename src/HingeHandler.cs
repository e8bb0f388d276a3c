/*
 * Moves the HingeRoot hierarchy out under a shared HingesSpawned object, then keeps it tied to
 * this object: same z depth, mirrored active state, destroyed alongside it, and sprite scales
 * following this object's scale.
 */
using UnityEngine;

public class HingeHandler : MonoBehaviour {

    public Transform HingeRoot;
    private SpriteRenderer[] Sprites;

    new Transform transform;
    float LastScaleX = 1.0f;

    void Awake() {
        transform = base.transform;
    }


    // Use this for initialization
    void Start() {
        if (HingeRoot != null) {
            GameObject go = GameObject.Find("HingesSpawned");
            if (go == null)
                go = new GameObject("HingesSpawned");
            HingeRoot.parent = go.transform;
            HingeRoot.localScale = Vector3.one;
            Sprites = HingeRoot.GetComponentsInChildren<SpriteRenderer>();
        } else {
            // Without a HingeRoot the component turns itself off, so FixedUpdate never runs.
            enabled = false;
        }

    }

    void OnDisable() {
        if (HingeRoot != null && HingeRoot.gameObject != null)
            HingeRoot.gameObject.SetActive(false);
    }

    void OnEnable() {
        if (HingeRoot != null && HingeRoot.gameObject != null)
            HingeRoot.gameObject.SetActive(true);
    }

    void OnDestroy() {
        if (HingeRoot != null && HingeRoot.gameObject != null) {
            // HingeRoot is no longer a child after Start, so it has to be destroyed explicitly.
            Destroy(HingeRoot.gameObject);
        }
    }

    void FixedUpdate() {
        if (HingeRoot == null)
            return;
        var pos = HingeRoot.position;
        pos.z = transform.position.z;
        HingeRoot.position = pos;
        // Sprite scales are copied only when x changes, e.g. on a flip from 1 to -1.
        if (transform.localScale.x != LastScaleX) {
            foreach (var item in Sprites) {
                item.transform.localScale = transform.localScale;
            }

            LastScaleX = transform.localScale.x;
        }
    }




}
