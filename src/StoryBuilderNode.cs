/*
 * A story editor node shows one story data object (an encounter, a dialog or a choice) and mirrors
 * edits made through its buttons into that data. Nodes form a tree through Parent and Children,
 * with one line per child kept at the same index, plus a second pair of parallel lists for
 * cross-links to nodes elsewhere in the tree. A cross-link is stored in the data as an extra
 * choice or dialog whose text holds a tag marker naming the target's Tag. Most edits first call
 * MainHandle.CreateSavePoint and then change the data. Layout is recursive: PlaceSelfAndChildren
 * sets every position, and PlaceOutofOrderLines reads those positions, so it needs to run
 * afterwards.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.Extensions;
using System.Collections.Generic;
using System.Linq;

public class StoryBuilderNode : MonoBehaviour {
	public Button ButtonHandle;
	public Button AddChild;
	public Button ConnectChild;
	public Button DeleteThisButton;
	public Button RemoveSubConnections;
	public Button Dublicate;
	public Button ReconnectParent;
	public Text Title;
	public Text MainText;
	public Image TitleImage;
	public Image BackgroundImage;

    public StoryBuilderHandle MainHandle;

    /// <summary>
    /// Distance from the root, set by AdoptChild to the parent's depth plus one;
    /// PlaceOutofOrderLines uses the depth gap to size cross-link lines.
    /// </summary>
    public int Depth = 0;
    
    /// <summary>
    /// The NodeAs properties below cast this value and return null when it is a different holder
    /// type, so callers must match them to ItemType.
    /// </summary>
    public RequirementHolder ItemInside;
    public NodeType ItemType;

    public StoryBuilderNode Parent;

    public List<StoryBuilderNode> Children = new List<StoryBuilderNode>();

    /// <summary>
    /// Lines[i] is the connector to Children[i]; RemoveConnectionsToNode removes both at the same
    /// index to keep them aligned.
    /// </summary>
    public List<UILineRenderer> Lines = new List<UILineRenderer>();

    public UILineRenderer LinePref;

    /// <summary>
    /// Horizontal gap between depth levels; ToNextChildY is the vertical gap between sibling
    /// subtrees.
    /// </summary>
    public float NextLevelDistance = 270;
    public float ToNextChildY = 75;

    public Dialog_Holder NodeAsDialog
    {
        get
        {
            return ItemInside as Dialog_Holder;
        }
    }
    public Choice_Holder NodeAsChoice
    {
        get
        {
            return ItemInside as Choice_Holder;
        }
    }

    public Encounter_Holder NodeAsEncounter
    {
        get
        {
            return ItemInside as Encounter_Holder;
        }
    }

    /// <summary>
    /// Parallel to OutOfOrderLine: entry i is the cross-link target drawn by line i.
    /// </summary>
    public List<StoryBuilderNode> OutofOrderSibling = new List<StoryBuilderNode>();
    public List<UILineRenderer> OutOfOrderLine = new List<UILineRenderer>();

    public Sprite ChoiceBackgroundSprite;

    Image Background;

    // Use this for initialization
    void Start () {
		ButtonHandle.onClick.AddListener (Clicked);
		AddChild.onClick.AddListener (AddChildren);
        // The connect and reparent buttons only hand this node to MainHandle instead of changing
        // anything here.
        ConnectChild.onClick.AddListener(() => MainHandle.NodeWaitingForSibling(this));
		DeleteThisButton.onClick.AddListener (DeleteButtonClicked);
        Background = transform.GetChild(0).GetComponent<Image>();
        RemoveSubConnections.onClick.AddListener(RemoveSiblingConnections);
        Dublicate.onClick.AddListener(HandleDublicate);
        ReconnectParent.onClick.AddListener(HandleReparent);
    }
    /// <summary>
    /// Clones this node's data under its current data parent, then gives each tagged item in the
    /// clone a fresh tag and rewrites tag markers inside the clone. Links within the copy then
    /// point into the copy rather than back at the original. MainHandle.HandleAfterCloneMath is
    /// called once the data has changed.
    /// </summary>
    public void HandleDublicate()
    {
        MainHandle.CreateSavePoint();
        RewardHolder[] nodesToAddTagTo;
        // Three cases: a choice under a dialog; a dialog under a choice, cloned with the
        // grandparent dialog passed; or a dialog under the encounter, cloned with null.
        if (this.ItemType == StoryBuilderNode.NodeType.Choice)
        {
            var parentDialog = this.Parent.NodeAsDialog;

            var clonedItem = this.NodeAsChoice.Clone(parentDialog);

            parentDialog.Choices = parentDialog.Choices.AddOneToArray(clonedItem);

            // The clone is flattened depth-first with its root first, so every MainText and
            // ToolTip it contains gets rewritten.
            nodesToAddTagTo = GetAllTaggables(clonedItem).ToArray();
        }
        else if (this.Parent.ItemType == StoryBuilderNode.NodeType.Choice)
        {
            var parentDialog = this.Parent.Parent.NodeAsDialog;

            var clonedItem = this.NodeAsDialog.Clone(parentDialog);

            this.Parent.NodeAsChoice.Dialogs = this.Parent.NodeAsChoice.Dialogs.AddOneToArray(clonedItem);

            nodesToAddTagTo = GetAllTaggables(clonedItem).ToArray();
        }
        else
        {
            var clonedItem = this.NodeAsDialog.Clone(null);

            this.Parent.NodeAsEncounter.Dialogs = this.Parent.NodeAsEncounter.Dialogs.AddOneToArray(clonedItem);

            nodesToAddTagTo = GetAllTaggables(clonedItem).ToArray();
        }

        // Example: the clone holds a dialog tagged t5 and a choice whose ToolTip is {GoTag_t5}. A
        // new number, say 123, replaces t5 in every text of the clone, giving {GoTag_123}, and the
        // dialog's Tag becomes 123. Markers outside the clone keep pointing at the original tags.
        foreach(var nod in nodesToAddTagTo)
        {
            if (!string.IsNullOrEmpty(nod.Tag))
            {
                // Random.Range with int bounds never returns int.MaxValue. These tags carry no "t"
                // prefix, unlike the ones AddOutOfOrderPath creates.
                var newTag = UnityEngine.Random.Range(int.MinValue, int.MaxValue).ToString();
                foreach (var replaceNode in nodesToAddTagTo)
                {
                    if(replaceNode is Dialog_Holder)
                    {
                        (replaceNode as Dialog_Holder).MainText = (replaceNode as Dialog_Holder).MainText.Replace(nod.Tag, newTag);
                    }
                    else
                    {
                        (replaceNode as Choice_Holder).ToolTip = (replaceNode as Choice_Holder).ToolTip.Replace(nod.Tag, newTag);
                    }
                }
                // The tag is assigned only after the inner loop, because every Replace above has
                // to search for the old tag.
                nod.Tag = newTag;
            }
        }

        MainHandle.HandleAfterCloneMath();
        
        
    }

    /// <summary>
    /// Yields the dialog, then each choice subtree in order; a null Choices array ends the walk at
    /// that dialog.
    /// </summary>
    IEnumerable<RewardHolder> GetAllTaggables(Dialog_Holder dia)
    {
        yield return dia;
        if(dia.Choices != null)
        {
            foreach(var nod in dia.Choices.SelectMany((x) => GetAllTaggables(x)))
            {
                yield return nod;
            }
        }
    }
    IEnumerable<RewardHolder> GetAllTaggables(Choice_Holder cho)
    {
        yield return cho;
        if (cho.Dialogs != null)
        {
            foreach (var nod in cho.Dialogs.SelectMany((x) => GetAllTaggables(x)))
            {
                yield return nod;
            }
        }
    }

    public void HandleReparent()
    {
        MainHandle.NodeWaitingForReparent(this);
    }
    /// <summary>
    /// Moves only the data: the item leaves its old parent's array and is appended to the new
    /// parent's. Parent, Children and Lines are not touched here. A choice is always moved to
    /// newParentNode's dialog, so the target must be a Dialog node.
    /// </summary>
    public void ReparentTo(StoryBuilderNode newParentNode)
    {
        if (this.ItemType == StoryBuilderNode.NodeType.Choice)
        {
            var oldParent = this.Parent.NodeAsDialog;
            var newParent = newParentNode.NodeAsDialog;var thisChoice = this.NodeAsChoice;

            oldParent.Choices = oldParent.Choices.Except(thisChoice).ToArray();

            newParent.Choices = newParent.Choices.AddOneToArray(thisChoice);
        }
        else
        {
            var thisDia = this.NodeAsDialog;
            
            // A dialog's data parent is either a choice or the encounter, so the old and the new
            // parent are each checked separately.
            if (this.Parent.ItemType == StoryBuilderNode.NodeType.Choice)
            {
                var oldParent = this.Parent.NodeAsChoice;
                oldParent.Dialogs = oldParent.Dialogs.Except(thisDia).ToArray();
            }
            else
            {
                var oldParent = this.Parent.NodeAsEncounter;
                oldParent.Dialogs = oldParent.Dialogs.Except(thisDia).ToArray();
            }

            if (newParentNode.ItemType == StoryBuilderNode.NodeType.Choice)
            {
                var newParent = newParentNode.NodeAsChoice;
                newParent.Dialogs = newParent.Dialogs.AddOneToArray(thisDia);
            }
            else
            {
                var newParent = newParentNode.NodeAsEncounter;
                newParent.Dialogs = newParent.Dialogs.AddOneToArray(thisDia);
            }
        }
    }

	/// <summary>
	/// Asks MainHandle for a new node under this one and gives it default data one level down: a
	/// dialog gets a choice child, while an encounter or a choice gets a dialog child. The new data
	/// is also appended to this node's own array, so the data tree matches the node tree.
	/// </summary>
	public void AddChildren()
	{
        MainHandle.CreateSavePoint();
        var newNode = MainHandle.AddChild (this, true);
        if (ItemType == NodeType.Dialog) {

            Choice_Holder choice = new Choice_Holder();
            choice.ToolTip = string.Empty;
            choice.IconName = "Accept";
            choice.Rewards = new string[0];
            choice.type = ChoiceTypes.Dialogue;
            choice.Requirements = new string[0];
            choice.Dialogs = new Dialog_Holder[0];

            newNode.SetUpItem(choice,NodeType.Choice,"Choice");
            

            var myDialog = ItemInside as Dialog_Holder;
            myDialog.Choices = myDialog.Choices.AddOneToArray(choice);
        } else {
            Dialog_Holder dia = new Dialog_Holder();
            dia.MainText = string.Empty;
            dia.Rewards = new string[0];
            dia.Requirements = new string[0];
            dia.Inhabitant = string.Empty;
            // Dialogs directly under the encounter start with the LandingShip setting; deeper
            // dialogs use DontChange.
            if (ItemType == NodeType.Encounter)
            {
                dia.Setting = IslandSettings.LandingShip;
            }
            else
            {
                dia.Setting = IslandSettings.DontChange;
            }
            newNode.SetUpItem(dia, NodeType.Dialog, "Node Text");

            if (ItemType == NodeType.Encounter)
            {
                var myEncounter = ItemInside as Encounter_Holder;
                myEncounter.Dialogs = myEncounter.Dialogs.AddOneToArray(dia);
            }
            else
            {
                var myChoice = ItemInside as Choice_Holder;
                myChoice.Dialogs = myChoice.Dialogs.AddOneToArray(dia);
            }

        }

        // The new node is selected right away.
        MainHandle.SelectNode(newNode);
	}

    void Clicked(){
		MainHandle.SelectNode (this);
	}

    /// <summary>
    /// Binds the data and sets up the buttons by type. Encounter nodes hide connect, delete,
    /// duplicate and reparent. Remove-connections stays hidden until AddOutOfOrderPath adds a
    /// cross-link.
    /// </summary>
    public void SetUpItem(RequirementHolder item,NodeType type,string TextInside)
    {
        ItemInside = item;
        ItemType = type;
        Title.text = type.ToString();
        MainText.text = TextInside;

        ConnectChild.gameObject.SetActive(type != NodeType.Encounter);

        DeleteThisButton.gameObject.SetActive(type != NodeType.Encounter);
        
        if (type == NodeType.Dialog)
        {
            TitleImage.color = Color.cyan;
        }
        else if(type == NodeType.Choice)
        {
            TitleImage.color = Color.green;
            BackgroundImage.sprite = ChoiceBackgroundSprite;
        }
        else
        {
            // No Dublicate for Inital Node..
            Dublicate.gameObject.SetActive(false);
            ReconnectParent.gameObject.SetActive(false);
        }

        RemoveSubConnections.gameObject.SetActive(false);
    }

    /// <summary>
    /// Puts the child one level to the right and draws a straight connector from the fixed anchor
    /// (139, 40.5). The line's end Y is corrected later by PlaceSelfAndChildren.
    /// </summary>
    public void AdoptChild(StoryBuilderNode child)
    {
        Children.Add(child);
        child.transform.localPosition = transform.localPosition + new Vector3(NextLevelDistance, 0, 0);
        child.Depth = this.Depth + 1;
        child.Parent = this;

        UILineRenderer newLine = LinePref.Spawn();
        newLine.transform.SetParent(transform,false);
        newLine.transform.localPosition = new Vector3(139, 40.5f);

        newLine.Points = new Vector2[2];
        newLine.Points[0] = new Vector2(0, 0);
        newLine.Points[1] = new Vector2(NextLevelDistance, 0);
        Lines.Add(newLine);
    }

    /// <summary>
    /// Returns position of last child.
    /// </summary>
    /// <returns>The Y position of the last child.</returns>
    public float PlaceSelfAndChildren(float StartY)
    {
        // Trace with two leaf children and StartY 0: the first leaf sits at 0, curY drops by 75,
        // and the second leaf sits at -75. The parent is then centred at (-75 + 0) / 2 = -37.5 and
        // the method returns -75. A leaf just takes StartY.
        float curY = StartY;

        for(int i = 0; i < Children.Count; i++)
        {
            if (i != 0)
            {
                curY -= ToNextChildY;
            }
            curY = Children[i].PlaceSelfAndChildren(curY);
        }

        Vector3 curPos = transform.localPosition;

        curPos.y = (curY + StartY) /2f;

        transform.localPosition = curPos;

        for(int i = 0; i < Children.Count; i++)
        {
            float childY = Children[i].transform.localPosition.y;
            var line = Lines[i];
            // The end point is relative to the line's anchor. In the trace above, the lines end at
            // (62, 37.5) and (62, -37.5).
            line.Points[1] = new Vector2(76-14, childY - curPos.y);
            line.SetAllDirty();
        }

        return curY;
    }

    public void PlaceOutofOrderLines()
    {
        var curPos = transform.localPosition.y;

        for(int i = 0; i < OutofOrderSibling.Count; i++)
        {
            var childY = OutofOrderSibling[i].transform.localPosition.y;
            var line = OutOfOrderLine[i];
            
            // The end X covers every skipped level. Example: the target at depth 3 and this node
            // at depth 1 give (3 - 1 - 1) * 270 + 62 = 332.
            line.Points[1] = new Vector2(((OutofOrderSibling[i].Depth - this.Depth-1) * NextLevelDistance) + 62, childY - curPos);
            line.SetAllDirty();
        }
        foreach(var child in Children)
        {
            child.PlaceOutofOrderLines();
        }
    }

    /// <summary>
    /// Always adds the cross-link line. With ModifyFiles true it also writes the link into the
    /// data: a target that has no tag gets "t" plus a random number. A choice target adds a choice
    /// with ToolTip {GoTag_tag} to this dialog; any other target adds a dialog with MainText
    /// {GotoTag_tag} to this choice.
    /// </summary>
    public void AddOutOfOrderPath(StoryBuilderNode nod, bool ModifyFiles = false)
    {
        UILineRenderer newLine = LinePref.Spawn();
        newLine.transform.SetParent(transform, false);
        newLine.transform.localPosition = new Vector3(139, 40.5f);

        newLine.Points = new Vector2[2];
        newLine.Points[0] = new Vector2(0, 0);
        newLine.Points[1] = new Vector2(NextLevelDistance, 0);
        RemoveSubConnections.gameObject.SetActive(true);
        OutOfOrderLine.Add(newLine);
        OutofOrderSibling.Add(nod);

        if (ModifyFiles)
        {

            if (nod.ItemType == NodeType.Choice)
            {

                
                var target = nod.ItemInside as Choice_Holder;

                if (string.IsNullOrEmpty(target.Tag))
                {
                    target.Tag = "t"+ UnityEngine.Random.Range(int.MinValue, int.MaxValue);
                }

                // Only ToolTip and Dialogs are set on this link choice.
                Choice_Holder choice = new Choice_Holder();
                choice.ToolTip = "{GoTag_"+target.Tag+"}";
                choice.Dialogs = new Dialog_Holder[0];


                var myDialog = ItemInside as Dialog_Holder;
                myDialog.Choices = myDialog.Choices.AddOneToArray(choice);
            }
            else
            {

                var target = nod.ItemInside as Dialog_Holder;

                if (string.IsNullOrEmpty(target.Tag))
                {
                    target.Tag = "t" + UnityEngine.Random.Range(int.MinValue, int.MaxValue);
                }

                Dialog_Holder dia = new Dialog_Holder();
                dia.MainText = "{GotoTag_" + target.Tag + "}";
                dia.Choices = new Choice_Holder[0];
                dia.Inhabitant = string.Empty;
                dia.Requirements = new string[0];

                var myChoice = ItemInside as Choice_Holder;
                myChoice.Dialogs = myChoice.Dialogs.AddOneToArray(dia);
            }
        }
    }
    void DeleteButtonClicked()
    {
        MainHandle.CreateSavePoint();
        // Order is called once the whole subtree has been deleted.
        DeleteThis();
        
        MainHandle.Order();
    }
    /// <summary>
    /// Starts at the root, NodeStart, so every cross-link and the parent's child entry pointing at
    /// this node are removed before its children are deleted. Children is copied with ToArray, so
    /// the loop still works if the list changes while it runs.
    /// </summary>
    public void DeleteThis()
    {
        MainHandle.NodeStart.RemoveConnectionsToNode(this);
        foreach(var child in Children.ToArray())
        {
            child.DeleteThis();
        }
        GameObject.Destroy(this.gameObject);
    }

    /// <summary>
    /// Walks down from this node. Any cross-link to the given node is dropped together with its
    /// marker entry in the data, and if the node is a direct child, the child, its line and its
    /// data item are removed. The walk then recurses into the remaining children.
    /// </summary>
    void RemoveConnectionsToNode(StoryBuilderNode node)
    {
        int index = OutofOrderSibling.IndexOf(node);
        if (index != -1)
        {
            OutofOrderSibling.RemoveAt(index);
            GameObject.Destroy(OutOfOrderLine[index].gameObject);
            OutOfOrderLine.RemoveAt(index);

            if (this.ItemType == NodeType.Dialog)
            {
                // Rebuilds the exact marker AddOutOfOrderPath writes for that target, and removes
                // only choices whose ToolTip equals it.
                var tag = "{GoTag_"+ (node.ItemInside as Choice_Holder).Tag+"}";

                var myDialog = ItemInside as Dialog_Holder;
                myDialog.Choices = myDialog.Choices.Where(x => x.ToolTip != tag).ToArray();
            }
            else if(this.ItemType == NodeType.Choice)
            {
                var tag = "{GotoTag_" + (node.ItemInside as Dialog_Holder).Tag + "}";
                var myChoice = ItemInside as Choice_Holder;
                myChoice.Dialogs = myChoice.Dialogs.Where(x => x.MainText != tag).ToArray();

            }
        }

        index = Children.IndexOf(node);
        if (index != -1)
        {
            Children.RemoveAt(index);
            // Child lines are returned to the pool with Recycle, while cross-link lines above are
            // destroyed.
            Lines[index].Recycle();
            Lines.RemoveAt(index);

            if (this.ItemType == NodeType.Dialog)
            {
                var myDialog = ItemInside as Dialog_Holder;
                // The data item is matched by reference, not by content.
                myDialog.Choices = myDialog.Choices.Where(x => !(x == node.ItemInside)).ToArray();
            }
            else if (this.ItemType == NodeType.Choice)
            {
                var myChoice = ItemInside as Choice_Holder;
                myChoice.Dialogs = myChoice.Dialogs.Where(x => !(x == node.ItemInside)).ToArray();
            }
            else if (this.ItemType == NodeType.Encounter)
            {
                var encounter = ItemInside as Encounter_Holder;
                encounter.Dialogs = encounter.Dialogs.Where(x => !(x == node.ItemInside)).ToArray();
            }
        }



        // The walk goes on after a match, because the node may be cross-linked from several
        // places.
        foreach (var child in Children)
        {
            child.RemoveConnectionsToNode(node);
        }

    }

    /// <summary>
    /// Drops every cross-link of this node at once: data entries are matched by marker prefix, and
    /// each link line is destroyed. The dialog branch checks Choices for null, while the choice
    /// branch does not check Dialogs.
    /// </summary>
    public void RemoveSiblingConnections()
    {
        MainHandle.CreateSavePoint();

        if (this.ItemType == NodeType.Choice)
        {
            var myChoice = ItemInside as Choice_Holder;
            myChoice.Dialogs = myChoice.Dialogs.Where(x => !x.MainText.StartsWith("{GotoTag_")).ToArray();
        }
        else
        {
            var myDialog = ItemInside as Dialog_Holder;
            if (myDialog.Choices != null)
            {
                myDialog.Choices = myDialog.Choices.Where(x => !x.ToolTip.StartsWith("{GoTag_")).ToArray();
            }
        }

        OutofOrderSibling.Clear();

        foreach(var obj in OutOfOrderLine)
        {
            GameObject.Destroy(obj.gameObject);
        }
        OutOfOrderLine.Clear();

        RemoveSubConnections.gameObject.SetActive(false);
    }


    public enum NodeType
    {
		Encounter,
		Dialog,
        Choice
    }

    /// <summary>
    /// Yields nodes in pre-order, each parent before its whole subtree.
    /// </summary>
    public IEnumerable<StoryBuilderNode> GetAllItems()
    {
        yield return this;
        foreach(var child in Children)
        {
            foreach(var nod in child.GetAllItems())
            {
                yield return nod;
            }
        }
    }

    /// <summary>
    /// Returns the first node in pre-order whose data is the same object as item, compared by
    /// reference, or null if there is none.
    /// </summary>
    public StoryBuilderNode CheckIfObjectExists(object item)
    {
        if(item == ItemInside)
        {
            return this;
        }

        StoryBuilderNode returnValue = null;
        foreach(var child in Children)
        {
            returnValue = child.CheckIfObjectExists(item);
            if (returnValue != null)
            {
                return returnValue;
            }
        }

        return null;
    }

    /// <summary>
    /// Only leaves report their own x. Since AdoptChild puts each child NextLevelDistance to the
    /// right of its parent, the rightmost nodes are leaves.
    /// </summary>
    public float GetMaxX()
    {
        if(Children.Count == 0)
        {
            return transform.localPosition.x;
        }
        else
        {
            return Children.Max(x => x.GetMaxX());
        }
    }

}
