/*
 * Keeps one shared list of power tooltip rows, filled by the private constructor when the single
 * instance is made; each row takes three cells, the third being a sentence of help.
 */
using System.Collections.Generic;

namespace Google2u
{
    /// <summary>
    /// Written tooltips for powers, by power name; a power not listed gets one built from its
    /// effects.
    /// </summary>
    public sealed class PowerTooltips
    {
        public List<PowerTooltipsRow> Rows = new List<PowerTooltipsRow>();

        /// <summary>
        /// The only instance, since the constructor is private; every reader of Instance shares
        /// this one Rows list.
        /// </summary>
        static readonly PowerTooltips instance = new PowerTooltips();

        public static PowerTooltips Instance
        {
            get { return instance; }
        }

        private PowerTooltips()
        {
            // Rows keeps this order of adding, sixteen rows from Move to WarCry, with no sorting
            // or lookup done here.
            Rows.Add(new PowerTooltipsRow("Move", "Move", "Walk to a free tile in reach."));
            Rows.Add(new PowerTooltipsRow("Strike", "Strike", "Hit an enemy next to you with your weapon."));
            Rows.Add(new PowerTooltipsRow("Mend", "Mend", "Heal yourself or an ally nearby and cure one ailment."));
            Rows.Add(new PowerTooltipsRow("Leap", "Leap", "Jump to a free tile, over anyone in the way."));
            Rows.Add(new PowerTooltipsRow("Rally", "Rally", "Give an ally nearby Vigor."));
            // The first cell runs words together (FireBolt), the second spaces them (Fire Bolt);
            // for one-word powers such as Move both are equal.
            Rows.Add(new PowerTooltipsRow("FireBolt", "Fire Bolt", "Burn an enemy from afar; it may catch fire."));
            Rows.Add(new PowerTooltipsRow("SecondWind", "Second Wind", "Catch your breath and heal yourself."));
            Rows.Add(new PowerTooltipsRow("HeavyBlow", "Heavy Blow", "A slow, hard hit that knocks an enemy next to you back a tile."));
            Rows.Add(new PowerTooltipsRow("Sweep", "Sweep", "Hit an enemy and those around it."));
            Rows.Add(new PowerTooltipsRow("SwitchPlaces", "Switch Places", "Trade places with an ally nearby."));
            Rows.Add(new PowerTooltipsRow("Blink", "Blink", "Vanish and appear on a free tile nearby."));
            Rows.Add(new PowerTooltipsRow("Beckon", "Beckon", "Drag an enemy two tiles toward you."));
            Rows.Add(new PowerTooltipsRow("Cut", "Cut", "Slash an enemy next to you; the wound may bleed."));
            Rows.Add(new PowerTooltipsRow("ThrowSand", "Throw Sand", "Blind an enemy nearby."));
            Rows.Add(new PowerTooltipsRow("Regrow", "Regrow", "An ally nearby regenerates."));
            // The last row; after this constructor ends nothing in this class adds to Rows.
            Rows.Add(new PowerTooltipsRow("WarCry", "War Cry", "An ally nearby gains Might."));
        }
    }
}
