/*
 * Lists billboard attribute values; Count equals 3, the number of values before it.
 */
namespace Drasario.TrackCommon
{
	public enum BillboardAttribute
	{
		None = 0,
		Tangent,
		Normal,
		Count
	}
}
