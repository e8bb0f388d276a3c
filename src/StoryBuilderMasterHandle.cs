using System;
using UnityEngine;

/// <summary>
/// The Story Builder scene: it switches between the node builder and the map edit of a dialog,
/// and holds the yes/no question box both use.
/// </summary>
public class StoryBuilderMasterHandle : Singleton<StoryBuilderMasterHandle>
{
    public AreYouSureHandle AreYouSureHandle;
    public StoryBuilderHandle NodeBuilderScene;
    public EditDialogMaster MapEditScene;

    private Action onBackToUI;

    /// <summary>
    /// Opens the map edit for EditDialogMaster.CurrentDialog; onReturn runs when it closes.
    /// </summary>
    public void GoToMapEdit(Action onReturn)
    {
        onBackToUI = onReturn;
        NodeBuilderScene.gameObject.SetActive(false);
        MapEditScene.gameObject.SetActive(true);
        MapEditScene.InitScene();
    }

    public void GoBackToUI()
    {
        MapEditScene.gameObject.SetActive(false);
        NodeBuilderScene.gameObject.SetActive(true);
        if (onBackToUI != null)
            onBackToUI();
    }
}
