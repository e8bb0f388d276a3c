/*
 * Shows the build's linker timestamp as a short date on this UILabel.
 */
using UnityEngine;

public class VersionNumberDisplay : MonoBehaviour
{
    void Start()
    {
        GetComponent<UILabel>().text =  GameSettings.RetrieveLinkerTimestamp().ToShortDateString();
    }
}
