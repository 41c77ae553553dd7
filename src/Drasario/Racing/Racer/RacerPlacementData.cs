/*
 * Holds a racer's placement index, which RacerPlacementComparer sorts in ascending order.
 */
namespace Drasario.Racing.Racer
{
	public class RacerPlacementData
	{
		public int PlacementIndex { get { return _placementIndex; } }
		private int _placementIndex = -1;

		public RacerPlacementData(int placementIndex)
		{
			_placementIndex = placementIndex;
		}
	}
}
