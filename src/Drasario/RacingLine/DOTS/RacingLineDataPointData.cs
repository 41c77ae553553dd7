/*
 * A blob struct holding one float array of ratios on links.
 */
using Unity.Entities;

namespace Drasario.RacingLine.DOTS
{
	public struct RacingLineDataPointData
	{
		public BlobArray<float> ratioOnLinkArray;
	}
}
