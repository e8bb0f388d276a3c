/*
 * Represents one selectable option in a dialogue tree. It holds tooltip text, an icon name, a
 * choice type and the dialogs the option leads to. ParseTagChoice redirects a "{GoTag_...}"
 * tooltip to the matching tagged choice in the encounter. Clone copies the whole subtree. GetXML
 * writes the option as nested outline elements, alternating with Dialog_Holder.GetXML.
 */
using System.Xml.Linq;
using System.Linq;
using System;
using UnityEngine;

public class Choice_Holder : RewardHolder
{

    public string ToolTip;
    public string IconName;

    public Dialog_Holder[] Dialogs;
    public ChoiceTypes type = ChoiceTypes.Dialogue;
	

    public Choice_Holder ParseTagChoice(Encounter_Holder Encounter)
    {
        if (ToolTip.StartsWith("{GoTag_"))
        {
            // Takes the text between the 7-character prefix and the first '}', so "{GoTag_Cave}"
            // gives "Cave". If no choice has that tag, the error is logged and the choice itself
            // is returned.
            var searchTag = ToolTip.Substring(7, ToolTip.IndexOf('}') - 7);

            var tagChoice = Encounter.GetAllSubChoices().FirstOrDefault(x => x.Tag == searchTag);
            if (tagChoice == null)
                Debug.LogError("Somehow the tag of the choice was not found ??");
            else
                return tagChoice;


        }

        return this;
    }


    public Choice_Holder Clone(Dialog_Holder parentDialog)
    {
        var tmpChoice = new Choice_Holder();
        tmpChoice.ToolTip = this.ToolTip;
        tmpChoice.IconName = this.IconName;
        tmpChoice.type = this.type;

        // Child dialogs receive the caller's parentDialog, so their Parent_dialog points at the
        // dialog that holds this choice. Requirements and Rewards get new arrays holding the same
        // strings.
        if (this.Dialogs != null)
            tmpChoice.Dialogs = this.Dialogs.Select(x => x.Clone(parentDialog)).ToArray();

        tmpChoice.Tag = this.Tag;

        if (this.Requirements != null)
            tmpChoice.Requirements = this.Requirements.ToArray();

        if (this.Rewards != null)
            tmpChoice.Rewards = this.Rewards.ToArray();

        return tmpChoice;
    }



    public XElement GetXML(int depth)
    {
        var Element = new XElement("outline",
        new XAttribute("text", ToolTip),
        new XAttribute("ChoiceType", type.ToStringFast())
        );

        if (!string.IsNullOrEmpty(IconName))
            Element.Add(new XAttribute("Bubble", IconName));

        if (Rewards != null && Rewards.Length > 0)
            Element.Add(new XAttribute("Reward", string.Join("\n", Rewards)));

        if (Requirements != null)
        {
            // Skipped when every entry is empty. The input {"a",""} still writes "a " with a
            // trailing space.
            if (Requirements.Any(x => x != string.Empty))
                Element.Add(new XAttribute("Requirement", string.Join(" ", Requirements)));
        }


        if (!string.IsNullOrEmpty(Tag))
            Element.Add(new XAttribute("Tag", Tag));

        
        if (Dialogs != null)
        {

            foreach (Dialog_Holder child in Dialogs)
                Element.Add(child.GetXML(depth + 1));

        }

        return Element;
    }

}
