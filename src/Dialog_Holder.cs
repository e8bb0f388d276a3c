/*
 * Holds one dialog node: its text, setting, optional inhabitant, a Chance value and the choices
 * offered. GetXML and Clone recurse through Choice_Holder, alternating dialog and choice levels.
 * Clone also rebuilds the Parent_dialog links, which are excluded from serialization.
 */
using System.Xml.Serialization;
using System.Xml.Linq;
using System;
using System.Linq;

[System.Serializable]
public class Dialog_Holder : RewardHolder
{
    public string MainText;
    public IslandSettings Setting;
    public string Inhabitant;

    public int Chance = 1;
    public Choice_Holder[] Choices;
    /// <summary>
    /// Back-link to the enclosing dialog, not serialized. Clone sets it on each copy.
    /// </summary>
    [NonSerialized]
    public Dialog_Holder Parent_dialog;


    public XElement GetXML(int depth)
    {
        // Chance is written under the attribute name "column". Rewards are joined with newlines
        // and requirements with spaces, matching Choice_Holder.GetXML.
        var Element = new XElement("outline",
                new XAttribute("text", MainText),
                new XAttribute("Setting", Setting.ToStringFast()),
                new XAttribute("column", Chance)
            );

        if (!string.IsNullOrEmpty(Inhabitant))
            Element.Add(new XAttribute("Inhabitant", Inhabitant));

        if (Rewards != null && Rewards.Length > 0)
            Element.Add(new XAttribute("Reward", string.Join("\n", Rewards)));

        if (Requirements != null)
        {
            if (Requirements.Any(x => x != string.Empty))
                Element.Add(new XAttribute("Requirement", string.Join(" ", Requirements)));
        }

        if (!string.IsNullOrEmpty(Tag))
            Element.Add(new XAttribute("Tag", Tag));

        if (Choices != null)
        {
            foreach (Choice_Holder ChoiceElement in Choices)
            {
                Element.Add(ChoiceElement.GetXML(depth + 1));
            }
        }
        return Element;
    }

    public Dialog_Holder Clone(Dialog_Holder parentDialog )
    {
        var tmpDialog = new Dialog_Holder();
        tmpDialog.MainText = this.MainText;
        tmpDialog.Setting = this.Setting;
        tmpDialog.Inhabitant = this.Inhabitant;
        tmpDialog.Chance = this.Chance;

        // Choices are cloned with the new copy as parent, so dialogs beneath them link back to
        // tmpDialog rather than to the original.
        if (Choices != null)
            tmpDialog.Choices = Choices.Select(x => x.Clone(tmpDialog)).ToArray();

        tmpDialog.Parent_dialog = parentDialog;
        tmpDialog.Tag = this.Tag;

        if (this.Requirements != null)
            tmpDialog.Requirements = this.Requirements.ToArray();

        if (this.Rewards != null)
            tmpDialog.Rewards = this.Rewards.ToArray();

        return tmpDialog;
    }
}
