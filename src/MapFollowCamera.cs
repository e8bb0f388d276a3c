using UnityEngine;

/// <summary>
/// The sea map's camera: it follows the player's ship, and zooms out while the ship sails
/// (UseCameraZoom).
/// </summary>
public class MapFollowCamera : MonoBehaviour
{
    public static bool UseCameraZoom;

    public Vector3 Offset = new Vector3(0, 10, -4);
    public Vector3 SailingOffset = new Vector3(0, 14, -6);
    public float FollowSpeed = 3f;

    private void LateUpdate()
    {
        Vector3 target = Singleton<PlayerShipHandle>.Instance.transform.position + (UseCameraZoom ? SailingOffset : Offset);
        transform.position += (target - transform.position) * Mathf.Clamp01(Time.deltaTime * FollowSpeed);
    }
}
