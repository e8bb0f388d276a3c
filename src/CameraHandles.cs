/*
 * Copies inspector-assigned cameras into static fields during Awake, so other code can reach them
 * by type name.
 */
using UnityEngine;
public class CameraHandles : Singleton<CameraHandles>
{
    public Camera BackCameraHandle;
    public Camera ForeCameraHandle;
    public Camera HexCameraHandle;
    public Camera CharacterCameraHandle;
    public Camera UICameraHandle;
    public Camera MapCameraHandle;
    /// <summary>
    /// Has no static counterpart and is not copied in Awake.
    /// </summary>
    public Camera ProfileCaptureCamera;

    public static Camera BackCamera;
    public static Camera ForeCamera;
    public static Camera HexCamera;
    public static Camera CharacterCamera;
    public static Camera UICamera;
    public static Camera MapCamera;

    /// <summary>
    /// The static fields stay null until this Awake runs, so code reading them earlier sees null.
    /// </summary>
    protected override void Awake ()
    {
        base.Awake ();
        BackCamera = BackCameraHandle;
        ForeCamera = ForeCameraHandle;
        HexCamera = HexCameraHandle;
        CharacterCamera = CharacterCameraHandle;
        UICamera = UICameraHandle;
        MapCamera = MapCameraHandle;
    }
}
