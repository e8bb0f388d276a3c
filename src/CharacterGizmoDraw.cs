/*
 * While selected in the editor, draws a lineColor line from this object to its parent, if one
 * exists.
 */
using UnityEngine;

public class CharacterGizmoDraw : MonoBehaviour {

    public Color lineColor = Color.red;

    void OnDrawGizmosSelected() {
        Gizmos.color = lineColor;

        if (transform.parent != null) {
            Vector3 to = transform.parent.position;
            Gizmos.DrawLine(transform.position, to);
        }
    }
}
