/*
 * Opens or closes the help screen when this object is clicked.
 */
using UnityEngine;

public class OpenConditionList : MonoBehaviour {

    void OnClick()
    {
        Singleton<HelpScreenHandle>.Instance.ToogleHelp();
    }
}
