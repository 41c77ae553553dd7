/*
 * Lists the ways an index can be assigned: unique id, whole track or used path.
 */
namespace Drasario.TrackCommon
{
	public enum IndexingType
	{
		UniqueId = 0,
		WholeTrack,
		UsedPath
	}
}
