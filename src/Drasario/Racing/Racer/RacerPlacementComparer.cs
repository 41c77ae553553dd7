using System.Collections.Generic;

namespace Drasario.Racing.Racer
{
	/// <summary>
	/// Compare two <see cref="IRacerData"/> by their system placement data.
	///
	/// Components are compared by their <see cref="RacerPlacementData.PlacementIndex"/>, and null components are sorted last.
	/// </summary>
	public class RacerPlacementComparer : IComparer<IRacerData>
	{
		/// <summary>
		/// Racers with placement data sort first, by ascending index. Racers without it sort last
		/// and compare as equal to each other. x and y themselves must not be null.
		/// </summary>
		public int Compare(IRacerData x, IRacerData y)
		{
			if (x.RacerPlacementData == null && y.RacerPlacementData == null)
			{
				return 0;
			}

			if (x.RacerPlacementData != null && y.RacerPlacementData == null)
			{
				return -1;
			}

			if (x.RacerPlacementData == null && y.RacerPlacementData != null)
			{
				return 1;
			}

			return x.RacerPlacementData.PlacementIndex.CompareTo(y.RacerPlacementData.PlacementIndex);
		}
	}
}
