using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>What `show` prints of the Story Builder: the dialog tree and the map edit's stage.</summary>
public partial class Commands
{
    /// <summary>The encounter's tree, a node a line, indented by depth: its type and text, its links to
    /// other nodes (→), and * for the selected one.</summary>
    void ShowTree(StoryBuilderNode start)
    {
        var selected = (StoryBuilderNode)typeof(StoryBuilderHandle).GetField("currentNode", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(start.MainHandle);
        output.WriteLine("  tree (click a node to select it; its buttons: NodeN/AddChild, Connect, Reparent, Duplicate, Delete, RemoveLinks):");
        ShowNode(start, selected);
    }

    void ShowNode(StoryBuilderNode node, StoryBuilderNode selected)
    {
        output.WriteLine("    {0}{1}: {2} {3}{4}{5}", new string(' ', 2 * node.Depth), node.name, node.ItemType, Quote(node.MainText.text),
            string.Concat(node.OutofOrderSibling.Select(x => " -> " + x.name)), node == selected ? " *" : "");
        foreach (var child in node.Children)
            ShowNode(child, selected);
    }

    /// <summary>The characters on the hex grid (their side, which way they face), and who speaks.</summary>
    void ShowStage(EditDialogMaster edit)
    {
        var speaker = (CharMainHandle)typeof(EditDialogMaster).GetField("SpeakerGuy", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(edit);
        foreach (var hex in HexManager.Instance.HexList.Where(x => x.charInside != null && x.charInside.CurrentHex == x))
        {
            var chr = hex.charInside;
            output.WriteLine("  stage: {0}: {1} ({2}, facing {3}){4}", hex.name, chr.SaveData.type, chr.SaveData.CharSide,
                chr.SaveData.ReverseDirection ? "left" : "right", chr == speaker ? " speaks" : "");
        }
    }
}
