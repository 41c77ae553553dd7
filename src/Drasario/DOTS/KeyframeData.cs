/*
 * Per-key curve data: value, in and out tangents, and in and out weights.
 */
namespace Drasario.DOTS
{
	public struct KeyframeData
	{
		public float Value;
		public float InTangent;
		public float OutTangent;
		
		public float InWeight;
		public float OutWeight;
		
		public const float DEFAULT_WEIGHT = 0.33333334f;
	}
}
