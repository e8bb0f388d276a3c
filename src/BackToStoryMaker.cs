/*
 * Destroys itself unless the encounter was forced from the builder; a click loads the Story
 * Builder scene.
 */
using UnityEngine;

public class BackToStoryMaker : MonoBehaviour
{
    void Start()
    {
        if (!GameSettings.ForceEncounterFromBuilder)
        {
            Destroy(gameObject);
        }
    }

	void OnClick()
    {
        Application.LoadLevel("Story Builder");
    }
}
