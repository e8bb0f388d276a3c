/*
 * Holds one shared table of two name rows; each row's names come from one '|'-separated cell, and
 * GetRow picks a row by its position.
 */
using System.Collections.Generic;

namespace Google2u
{
    /// <summary>
    /// The name table the hero panels roll names from.
    /// </summary>
    public sealed class NameList
    {
        public enum rowIds
        {
            MaleNames,
            FemaleNames
        }

        public static readonly NameList Instance = new NameList();

        public List<NameListRow> Rows = new List<NameListRow>();

        private NameList()
        {
            Rows.Add(new NameListRow("MaleNames", "Aldric|Bram|Corvin|Dunstan|Edric|Falk|Garrick|Halvard"));
            Rows.Add(new NameListRow("FemaleNames", "Astrid|Brenna|Catrin|Dagny|Elsbeth|Freya|Gwyneth|Helka"));
        }

        /// <summary>
        /// The enum's number is the list index, so rowIds must keep the order the rows are added
        /// in; FemaleNames is 1, the second row.
        /// </summary>
        public NameListRow GetRow(rowIds rowID)
        {
            return Rows[(int)rowID];
        }
    }
}
