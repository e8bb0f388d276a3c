using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Story Builder's first screen: a button for each story file; a click opens that file in the
/// node builder.
/// </summary>
public class StoryFileSelector : MonoBehaviour
{
    public Button FilePref;
    public RectTransform FileRoot;
    public float FileSpace = 30f;

    private void OnEnable()
    {
        for (int i = FileRoot.childCount - 1; i >= 0; i--)
            FileRoot.GetChild(i).Recycle();
        int row = 0;
        foreach (string file in EncounterDatabase.Instance.FileSystem.Keys)
        {
            string fileName = file;
            Button button = FilePref.Spawn();
            button.transform.SetParent(FileRoot, false);
            button.transform.localPosition = new Vector3(0, -FileSpace * row++);
            button.name = fileName;
            button.GetComponentInChildren<Text>().text = fileName;
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => Open(fileName));
        }
    }

    private void Open(string fileName)
    {
        gameObject.SetActive(false);
        Singleton<StoryBuilderMasterHandle>.Instance.NodeBuilderScene.LoadAndShowFile(fileName);
    }
}
