/*
 * Sorts the racers list in place by ascending placement index before grid placement. Null racers
 * come first, then racers with no placement data, then the rest in index order.
 */
using Drasario.Core.Game;
using Drasario.Racing.Racer;
using System.Collections.Generic;

namespace Drasario.Racing.Game
{
	public class RacersOrderingModule : IRacersOrderingModule
	{
		//---------------------------------------------------------------------
		#region Construction
		//---------------------------------------------------------------------

		public RacersOrderingModule(IGameMode gameMode) : base(gameMode) { }

		#endregion

		//---------------------------------------------------------------------
		#region Methods
		//---------------------------------------------------------------------

		public override bool ReorderRacersBeforeGrid(ref List<IRacer> racers)
		{
			racers.Sort(CompareRacersByPlacementIndex);
			// Returns true after any sort, including on an empty list.
			return true;
		}

		/// <summary>
		/// For example, racers with indices 2 and 0 and one null entry sort as null, 0, 2. A racer
		/// whose placement data is null sorts after null racers but before racers with data.
		/// </summary>
		private static int CompareRacersByPlacementIndex(IRacer a, IRacer b)
		{
			if (a == null)
			{
				if (b == null)
				{
					return 0;
				}
				return -1;
			}
			if (b == null)
			{
				return 1;
			}

			RacerPlacementData pa = a.Data.RacerPlacementData;
			RacerPlacementData pb = b.Data.RacerPlacementData;
			if (pa == null)
			{
				if (pb == null)
				{
					return 0;
				}
				return -1;
			}
			if (pb == null)
			{
				return 1;
			}

			// Equal placement indices compare as 0, and List.Sort is not stable, so racers sharing
			// an index may end up in either order.
			return pa.PlacementIndex.CompareTo(pb.PlacementIndex);
		}

		#endregion
	}
}
