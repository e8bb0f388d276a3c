/*
 * On click, sets the static AllOpen flag and removes this button.
 */
using UnityEngine;

public class UnlockAllButton : MonoBehaviour
{
    void OnClick()
    {
        CharacterClassSelectionController.AllOpen = true;
        Destroy(gameObject);
    }
}
