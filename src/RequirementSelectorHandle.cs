using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Story Builder's requirement editor for the selected node: one requirement a line. Ending the
/// edit hands the list to the node builder, which keeps an undo point, checks it and lists it.
/// </summary>
public class RequirementSelectorHandle : MonoBehaviour
{
    public InputField ListField;

    private void Awake()
    {
        ListField.onEndEdit.AddListener(text => Write(text.Split('\n').Select(x => x.Trim()).Where(x => x != string.Empty).ToArray()));
    }

    public void SetUp(RequirementHolder holder)
    {
        Show(holder.Requirements);
    }

    public void Close()
    {
        gameObject.SetActive(false);
    }

    protected void Show(string[] list)
    {
        gameObject.SetActive(true);
        ListField.text = string.Join("\n", list ?? new string[0]);
    }

    protected virtual void Write(string[] list)
    {
        Singleton<StoryBuilderMasterHandle>.Instance.NodeBuilderScene.ChangeRequirement(list);
    }
}
