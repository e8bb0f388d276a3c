using System.Collections.Generic;

namespace Google2u
{
    /// <summary>
    /// Written tooltips for powers, by power name; a power not listed gets one built from its
    /// effects. Generated-style table; the rows live here.
    /// </summary>
    public sealed class PowerTooltips
    {
        public enum rowIds
        {
            Move, Strike, Mend
        }

        public List<PowerTooltipsRow> Rows = new List<PowerTooltipsRow>();

        static readonly PowerTooltips instance = new PowerTooltips();

        public static PowerTooltips Instance
        {
            get { return instance; }
        }

        private PowerTooltips()
        {
            Rows.Add(new PowerTooltipsRow("Move", "Move", "Walk to a free tile in reach."));
            Rows.Add(new PowerTooltipsRow("Strike", "Strike", "Hit an enemy next to you with your weapon."));
            Rows.Add(new PowerTooltipsRow("Mend", "Mend", "Heal yourself or an ally nearby."));
        }

        public PowerTooltipsRow GetRow(rowIds rowID)
        {
            return Rows[(int)rowID];
        }
    }
}
