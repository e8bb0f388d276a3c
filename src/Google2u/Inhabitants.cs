using System.Collections.Generic;

namespace Google2u
{
    /// <summary>
    /// The enemy packs an encounter's Inhabitant names: per pack id and difficulty, up to seven
    /// characters and the number of monster traits they get.
    /// </summary>
    public sealed class Inhabitants
    {
        public List<InhabitantsRow> Rows = new List<InhabitantsRow>();

        static readonly Inhabitants instance = new Inhabitants();

        public static Inhabitants Instance
        {
            get { return instance; }
        }

        private Inhabitants()
        {
            Rows.Add(new InhabitantsRow("VORN_1", "vorn", "1", "0", "VikingThrall", "VikingThrall", "", "", "", "", ""));
            Rows.Add(new InhabitantsRow("VORN_2", "vorn", "2", "1", "VikingHuskarl", "VikingThrall", "VikingThrall", "", "", "", ""));
            Rows.Add(new InhabitantsRow("VORN_3", "vorn", "3", "2", "VikingHersir", "VikingHuskarl", "VikingThrall", "VikingThrall", "", "", ""));
            Rows.Add(new InhabitantsRow("TROLL_1", "troll", "1", "0", "ForestTroll", "", "", "", "", "", ""));
            Rows.Add(new InhabitantsRow("TROLL_2", "troll|cave", "2", "1", "CaveTroll", "ForestTroll", "", "", "", "", ""));
            Rows.Add(new InhabitantsRow("BANDITS_1", "bandits", "1", "0", "Outlaw", "Outlaw_r", "NPCVillager_n", "", "", "", ""));
        }
    }
}
