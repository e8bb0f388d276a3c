/*
 * Holds the loading screen's tips as one shared table: a single instance, built when the type is
 * first used, whose private constructor fills Rows with id and text pairs.
 */
using System.Collections.Generic;

namespace Google2u
{
    /// <summary>
    /// The tips the loading screen shows, one at random every few seconds.
    /// </summary>
    public sealed class LoadingTooltips
    {
        public static readonly LoadingTooltips Instance = new LoadingTooltips();

        /// <summary>
        /// Set before the constructor body runs, so the Adds below always find a list.
        /// </summary>
        public List<LoadingTooltipsRow> Rows = new List<LoadingTooltipsRow>();

        private LoadingTooltips()
        {
            Rows.Add(new LoadingTooltipsRow("Tip1", "Food heals your party on the sea map. Without it, the days at sea get hard."));
            Rows.Add(new LoadingTooltipsRow("Tip2", "Dust gives your ship a short burst of speed."));
            Rows.Add(new LoadingTooltipsRow("Tip3", "Islands with a quest mark hold an encounter waiting for you."));
        }
    }
}
