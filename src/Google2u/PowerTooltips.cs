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
            Move, Strike, Mend, Leap, Rally, FireBolt, SecondWind, HeavyBlow, Sweep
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
            Rows.Add(new PowerTooltipsRow("Leap", "Leap", "Jump to a free tile, over anyone in the way."));
            Rows.Add(new PowerTooltipsRow("Rally", "Rally", "Give an ally nearby Vigor."));
            Rows.Add(new PowerTooltipsRow("FireBolt", "Fire Bolt", "Burn an enemy from afar."));
            Rows.Add(new PowerTooltipsRow("SecondWind", "Second Wind", "Catch your breath and heal yourself."));
            Rows.Add(new PowerTooltipsRow("HeavyBlow", "Heavy Blow", "A slow, hard hit on an enemy next to you."));
            Rows.Add(new PowerTooltipsRow("Sweep", "Sweep", "Hit an enemy and those around it."));
        }

        public PowerTooltipsRow GetRow(rowIds rowID)
        {
            return Rows[(int)rowID];
        }
    }
}
