/*
 * Holds one encounter: its name, category, chance and a tree of dialogs whose choices lead to
 * further dialogs. The walk helpers recurse through that tree depth-first, visiting each dialog
 * before whatever its choices lead to and skipping null Dialogs or Choices arrays. GetXML turns
 * the encounter into an outline element with each top-level dialog nested under it. Clone makes a
 * copy with its own dialog and requirement arrays.
 */
using System.Linq;

using UnityEngine;

using System;
using System.Collections.Generic;
using System.Xml.Linq;

[Serializable()]
public class Encounter_Holder : RequirementHolder
{
    /// <summary>
    /// Written to XML as the column attribute.
    /// </summary>
    public int EncounterChance = 100;
	public int Index;
	public string EncounterName;
	public string Author;
	public EncounterCategory Encounter_Type;
	public Dialog_Holder[] Dialogs;
    public List<Race> RaceRewardList;

    /// <summary>
    /// Yields every dialog in preorder: each top-level dialog, then everything reachable through
    /// its choices, before the next top-level one. For dialog A with a choice leading to B,
    /// followed by top-level C, the order is A, B, C.
    /// </summary>
    public IEnumerable<Dialog_Holder> GetAllSubDialogs()
    {
        if (Dialogs != null)
        {
            foreach (var item in Dialogs)
            {
                yield return item;
                foreach (var subchild in GetChildDialogs(item))
                {
                    yield return subchild;
                }
            }
        }
    }

    IEnumerable<Dialog_Holder> GetChildDialogs(Dialog_Holder dialog)
    {
        if (dialog.Choices != null)
        {
            foreach (var choice in dialog.Choices)
            {
                if (choice.Dialogs != null)
                {
                    foreach (var item in choice.Dialogs)
                    {
                        yield return item;
                        foreach (var subchild in GetChildDialogs(item))
                        {
                            yield return subchild;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Yields only choices, in the same preorder: a choice comes before the choices of the dialogs
    /// it leads to.
    /// </summary>
    public IEnumerable<Choice_Holder> GetAllSubChoices()
    {
        if (Dialogs != null)
        {
            foreach (var item in Dialogs)
            {
                foreach (var subchild in GetChildChoices(item))
                {
                    yield return subchild;
                }
            }
        }
    }

    IEnumerable<Choice_Holder> GetChildChoices(Dialog_Holder dialog)
    {
        if (dialog.Choices != null)
        {
            foreach (var choice in dialog.Choices)
            {
                yield return choice;
                if (choice.Dialogs != null)
                {
                    foreach (var item in choice.Dialogs)
                    {
                        foreach (var subchild in GetChildChoices(item))
                        {
                            yield return subchild;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each dialog is checked before its choices' dialogs. Stops at the first failure and returns
    /// true only if every dialog passes. A null Dialogs or Choices holds nothing to check.
    /// </summary>
    public bool TrueForAllDialogs(Func<Dialog_Holder, bool> check)
    {
        if (Dialogs != null)
        {
            foreach (var dialog in Dialogs)
            {
                if (!checkDialog(dialog, check))
                    return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A dialog fails if the check fails on it or on any dialog below its choices; checkChoice
    /// recurses back here for each dialog of a choice.
    /// </summary>
    bool checkDialog(Dialog_Holder dialog, Func<Dialog_Holder, bool> check)
    {
        if (!check(dialog))
            return false;

        if (dialog.Choices != null)
        {
            foreach (var choice in dialog.Choices)
            {
                if (!checkChoice(choice, check))
                    return false;    
            }
        }
        return true;
    }

    bool checkChoice(Choice_Holder choice, Func<Dialog_Holder, bool> check)
    {
        if (choice.Dialogs != null)
        {
            foreach (var dialog in choice.Dialogs)
            { 
                if (!checkDialog(dialog, check))
                    return false;
            }
        }
        return true;
    }

    public XElement GetXML()
    {
        var root = new XElement("outline",
                                new XAttribute("text", EncounterName),
                                new XAttribute("Category", Encounter_Type.ToStringFast()),
                                new XAttribute("column", EncounterChance));

        if (Requirements != null)
        {
            // The Requirement attribute is left out when every requirement is empty; otherwise all
            // entries, empty ones included, are joined with single spaces.
            if (Requirements.Any(x => x != string.Empty))
                root.Add(new XAttribute("Requirement", string.Join(" ", Requirements)));
        }

        if (Dialogs != null)
        {
            foreach (var dialog in Dialogs)
                root.Add(dialog.GetXML(1));
        }

        return root;
    }

    public Encounter_Holder Clone()
    {
        var item = new Encounter_Holder();

        item.Index = Index;
        item.EncounterName = EncounterName;
        item.Author = Author;
        item.Encounter_Type = Encounter_Type;
        item.EncounterChance = EncounterChance;

        // Each dialog is copied by its own Clone, with a null argument, into a new array.
        if (Dialogs != null)
            item.Dialogs = Dialogs.Select(x=>x.Clone(null)).ToArray();

        // Assigned by reference, so both encounters share one race reward list.
        item.RaceRewardList = RaceRewardList;

        if (Requirements != null)
            item.Requirements = Requirements.ToArray();

        return item;
    }
}
