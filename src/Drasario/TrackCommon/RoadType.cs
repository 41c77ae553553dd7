/*
 * Lists road kinds; Normal is 0 and the rest count up from it.
 */
namespace Drasario.TrackCommon
{
	public enum RoadType
	{
		Normal = 0,
		OffRoad, 
		Circuit, Pipe
	}
}
