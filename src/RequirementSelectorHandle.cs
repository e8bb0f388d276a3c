using System.Linq;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The Story Builder's requirement editor for the selected node: AddField adds one requirement, ListField
/// holds the whole list, one a line. Ending an edit hands it to the node builder, which keeps an undo
/// point, checks it and lists it.
/// </summary>
public class RequirementSelectorHandle : MonoBehaviour
{
    public InputField AddField;
    public InputField ListField;

    protected RequirementHolder holder;

    private void Awake()
    {
        AddField.onEndEdit.AddListener(text =>
        {
            Add(text.Trim());
            AddField.text = string.Empty;
        });
        ListField.onEndEdit.AddListener(text => Write(text.Split('\n').Select(x => x.Trim()).Where(x => x != string.Empty).ToArray()));
    }

    public void SetUp(RequirementHolder holder)
    {
        this.holder = holder;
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

    protected virtual void Add(string item)
    {
        Singleton<StoryBuilderMasterHandle>.Instance.NodeBuilderScene.AddRequirement(item);
        Show(holder.Requirements);
    }

    protected virtual void Write(string[] list)
    {
        Singleton<StoryBuilderMasterHandle>.Instance.NodeBuilderScene.ChangeRequirement(list);
    }
}
