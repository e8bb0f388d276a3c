using UnityEngine;
using UnityEngine.EventSystems;

namespace UnityEngine.UI.Extensions
{
    [AddComponentMenu("UI/Extensions/VR Cursor")]
    public class VRCursor : MonoBehaviour
    {
        public float xSens;
        public float ySens;

        Collider currentCollider = null;



        /// <summary>
        /// Each frame the mouse position, scaled by xSens and ySens, becomes the cursor position,
        /// keeping the cursor's own z. The result is then passed to VRInputModule.
        /// </summary>
        void Update()
        {
            //I'm using mouse position in the example, but you could grab any value and apply a sensitivity variable and pipe it in as a Vector2
            var newPos = new Vector3();
            newPos.x = UnityEngine.Input.mousePosition.x * xSens;
            newPos.y = (UnityEngine.Input.mousePosition.y * ySens) - 1;
            newPos.z = transform.position.z;
            transform.position = newPos;
            VRInputModule.cursorPosition = transform.position;

            if (Input.GetMouseButtonDown(0))
            {
                // A click submits only while the cursor is inside a trigger collider.
                if (currentCollider)
                    VRInputModule.PointerSubmit(currentCollider.gameObject);
            }
        }

        void OnTriggerEnter(Collider other)
        {
            VRInputModule.PointerEnter(other.gameObject);
            // Only the most recently entered collider is kept.
            currentCollider = other;
        }

        void OnTriggerExit(Collider other)
        {
            VRInputModule.PointerExit(other.gameObject);
            currentCollider = null;
        }
    }
}
