using System;
using System.Collections.Generic;

namespace Google2u
{
    /// <summary>
    /// One row of the name table: its names, given as one '|'-separated cell.
    /// </summary>
    [Serializable]
    public class NameListRow : IGoogle2uRow
    {
        public string _GoogleFu_ID;
        public List<string> _Names = new List<string>();

        public NameListRow(string __GoogleFu_ID, string __Names)
        {
            _GoogleFu_ID = __GoogleFu_ID;
            foreach (string name in __Names.Split("|".ToCharArray(), StringSplitOptions.RemoveEmptyEntries))
            {
                _Names.Add(name.Trim());
            }
        }
    }
}
