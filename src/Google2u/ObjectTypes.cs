using System.Collections.Generic;

namespace Google2u
{
    /// <summary>
    /// Groups of objects (NPCClassType names, one a line) for the story builder's character lists.
    /// Row rd1 lists the objects whose tile stays usable when they stand as scenery.
    /// </summary>
    public sealed class ObjectTypes
    {
        public enum rowIds
        {
            rd1, rd2
        }

        public List<ObjectTypesRow> Rows = new List<ObjectTypesRow>();

        static readonly ObjectTypes instance = new ObjectTypes();

        public static ObjectTypes Instance
        {
            get { return instance; }
        }

        private ObjectTypes()
        {
            Rows.Add(new ObjectTypesRow("rd1", "Breakables", "OBJBarrel\nOBJCrate"));
            Rows.Add(new ObjectTypesRow("rd2", "Shrines", "OBJTotem"));
        }

        public ObjectTypesRow GetRow(rowIds rowID)
        {
            return Rows[(int)rowID];
        }
    }
}
