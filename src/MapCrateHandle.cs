using UnityEngine;

/// <summary>
/// A crate floating on the sea map (tag "Create"): the player's ship picks up Amonth of Type.
/// </summary>
public class MapCrateHandle : MonoBehaviour
{
    public ResourceTypes Type;
    public int Amonth;
}
