using UnityEngine;

/// <summary>
/// The battle camera's mover: CameraMoving is true while the camera travels, so health bars
/// follow their characters on screen.
/// </summary>
public class CameraMoverInBattle : MonoBehaviour
{
    public static bool CameraMoving;
}
