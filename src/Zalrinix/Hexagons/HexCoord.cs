using System;

namespace Zalrinix.Hexagons
{
	/// <summary>
	/// A tile position in axial coordinates on a pointy-top hex grid: q grows to the right, r grows
	/// down and to the right. Directions are numbered like HexTileHandler.NeighboursPositions
	/// (0 RU, 1 R, 2 RD, 3 LD, 4 L, 5 LU), so Neighbor(d) is the tile in Neighbours[d] and d + 3 is
	/// the opposite direction.
	/// </summary>
	[Serializable]
	public struct HexCoord
	{
		static readonly HexCoord[] Directions =
		{
			new HexCoord(1, -1), new HexCoord(1, 0), new HexCoord(0, 1),
			new HexCoord(-1, 1), new HexCoord(-1, 0), new HexCoord(0, -1)
		};

		public int q;
		public int r;

		public HexCoord(int q, int r)
		{
			this.q = q;
			this.r = r;
		}

		/// <summary>The adjacent tile in the given direction (0 to 5)</summary>
		public HexCoord Neighbor(int direction)
		{
			HexCoord step = Directions[direction];
			return new HexCoord(q + step.q, r + step.r);
		}

		/// <summary>The number of steps between two tiles</summary>
		public static int Distance(HexCoord a, HexCoord b)
		{
			int dq = a.q - b.q;
			int dr = a.r - b.r;
			return (Math.Abs(dq) + Math.Abs(dr) + Math.Abs(dq + dr)) / 2;
		}

		public static bool operator ==(HexCoord a, HexCoord b)
		{
			return a.q == b.q && a.r == b.r;
		}

		public static bool operator !=(HexCoord a, HexCoord b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is HexCoord && this == (HexCoord)obj;
		}

		public override int GetHashCode()
		{
			return (q * 397) ^ r;
		}
	}
}
