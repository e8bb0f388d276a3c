using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrinix.Hexagons
{
	/// <summary>
	/// Searches on the hex grid: rings and areas around a tile, and the movement spread and the
	/// shortest path over tiles that are not blocked. Every step costs 1.
	/// </summary>
	public static class HexKit
	{
		class Node : HexPathNode
		{
			readonly HexCoord location;
			readonly int pathCost;
			readonly int fromDirection;

			public Node(HexCoord location, int pathCost, int fromDirection)
			{
				this.location = location;
				this.pathCost = pathCost;
				this.fromDirection = fromDirection;
			}

			public override HexCoord Location { get { return location; } }
			public override int PathCost { get { return pathCost; } }
			public override int FromDirection { get { return fromDirection; } }
		}

		/// <summary>
		/// The tiles exactly radius steps from center, clockwise from the corner that lies in
		/// direction startDir. Radius 0 gives the center alone.
		/// </summary>
		public static IEnumerable<HexCoord> Ring(HexCoord center, int radius, int startDir)
		{
			HexCoord current = center;
			for (int i = 0; i < radius; i++)
				current = current.Neighbor(startDir);

			if (radius == 0)
				yield return current;

			for (int side = 0; side < 6; side++)
			{
				for (int i = 0; i < radius; i++)
				{
					yield return current;
					current = current.Neighbor((startDir + 2 + side) % 6);
				}
			}
		}

		/// <summary>
		/// Every tile up to range steps from center, nearest first, with or without the center.
		/// </summary>
		public static IEnumerable<HexCoord> WithinRange(HexCoord center, int range, bool excludeCenter)
		{
			for (int radius = excludeCenter ? 1 : 0; radius <= range; radius++)
			{
				foreach (HexCoord c in Ring(center, radius, 0))
					yield return c;
			}
		}

		/// <summary>
		/// The tiles reachable from start in at most range steps without entering a blocked tile,
		/// nearest first; start itself is not among them. PathCost is the number of steps.
		/// </summary>
		public static IEnumerable<HexPathNode> Spread(HexCoord start, int range, Func<HexCoord, bool> isBlocked)
		{
			return Search(start, range, null, isBlocked);
		}

		/// <summary>
		/// A shortest path from start to goal that enters no blocked tile. The path holds every step
		/// after start, ending with goal; it is empty when start is goal or goal cannot be reached.
		/// Returns whether goal was reached.
		/// </summary>
		public static bool Path(out HexPathNode[] path, HexCoord start, HexCoord goal, Func<HexCoord, bool> isBlocked)
		{
			var route = new List<HexPathNode>();
			if (start != goal)
			{
				Dictionary<HexCoord, Node> reached = Search(start, int.MaxValue, goal, isBlocked).ToDictionary(x => x.Location);
				Node node;
				reached.TryGetValue(goal, out node);
				while (node != null)
				{
					route.Insert(0, node);
					reached.TryGetValue(node.Ancestor, out node);
				}
			}

			path = route.ToArray();
			return start == goal || path.Length > 0;
		}

		/// <summary>
		/// Breadth first from start, up to range steps, stopping once goal is reached.
		/// </summary>
		static List<Node> Search(HexCoord start, int range, HexCoord? goal, Func<HexCoord, bool> isBlocked)
		{
			var reached = new List<Node>();
			var seen = new HashSet<HexCoord> { start };
			HexCoord from = start;
			int cost = 0;
			for (int next = 0; ; next++)
			{
				for (int direction = 0; direction < 6 && cost < range; direction++)
				{
					HexCoord to = from.Neighbor(direction);
					if (!seen.Add(to) || isBlocked(to))
						continue;

					reached.Add(new Node(to, cost + 1, (direction + 3) % 6));
					if (to == goal)
						return reached;
				}

				if (next == reached.Count)
					return reached;

				from = reached[next].Location;
				cost = reached[next].PathCost;
			}
		}
	}
}
