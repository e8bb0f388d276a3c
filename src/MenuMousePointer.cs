/*
 * Swaps the cursor to MouseNormal[1] while the left mouse button is held and back to
 * MouseNormal[0] on release, with the hotspot at the top-left corner.
 */
using UnityEngine;

public class MenuMousePointer : MonoBehaviour {

    public Texture2D[] MouseNormal;

    public void Start()
    {
        SetMouseCursor(false);
    }

    void Update()
    {
        if (Input.GetMouseButtonDown(0))
            SetMouseCursor(true);
        else if (Input.GetMouseButtonUp(0))
            SetMouseCursor(false);
    }

    void SetMouseCursor(bool down)
    {
        Cursor.SetCursor(MouseNormal[down ? 1 : 0], Vector2.zero, CursorMode.Auto);
    }
}
