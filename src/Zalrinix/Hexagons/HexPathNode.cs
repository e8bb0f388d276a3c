namespace Zalrinix.Hexagons
{
	/// <summary>
	/// Ancestor is not stored; every read computes it as the neighbor of Location in FromDirection.
	/// </summary>
	public abstract class HexPathNode
	{
		protected HexPathNode() { }

		/// <summary>The HexCoord of the tile this node references</summary>
		public abstract HexCoord Location { get; }
		/// <summary>The calculated cost to enter this node's tile</summary>
		public abstract int PathCost { get; }
		/// <summary>The direction from this node back to its ancestor</summary>
		public abstract int FromDirection { get; }
		/// <summary>The HexCoord of this node's ancestor</summary>
		public HexCoord Ancestor { get { return Location.Neighbor(FromDirection); } }
	}
}
