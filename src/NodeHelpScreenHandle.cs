using UnityEngine;

/// <summary>
/// The Story Builder's help screen for the node tree; the scene's own buttons show and hide it.
/// </summary>
public class NodeHelpScreenHandle : MonoBehaviour
{
}
