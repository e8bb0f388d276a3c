// Stand-in for the UnityEngine.UI.Extensions plug-in: the line graphic the story builder draws
// between nodes (its points are kept; nothing is drawn) and the VR input module VRCursor feeds.
using UnityEngine.UI;

namespace UnityEngine.UI.Extensions
{
    public class UILineRenderer : MaskableGraphic
    {
        public Vector2[] Points;
    }

    /// <summary>The cursor's object gets the hover messages; a submit clicks its Button.</summary>
    public class VRInputModule
    {
        public static Vector3 cursorPosition;

        public static void PointerEnter(GameObject obj)
        {
            obj.SendMessage("OnHover", true, SendMessageOptions.DontRequireReceiver);
        }

        public static void PointerExit(GameObject obj)
        {
            obj.SendMessage("OnHover", false, SendMessageOptions.DontRequireReceiver);
        }

        public static void PointerSubmit(GameObject obj)
        {
            var button = obj.GetComponent<Button>();
            if (button != null && button.interactable)
                button.onClick.Invoke();
        }
    }
}
