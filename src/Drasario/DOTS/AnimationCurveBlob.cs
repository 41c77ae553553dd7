using Unity.Entities;

namespace Drasario.DOTS
{
	/// <summary>
	/// An editor curve baked for unmanaged code: one time and one KeyframeData per key, in
	/// increasing time. Bezier when a key carries its own tangent weights, else Hermite.
	/// </summary>
	public struct AnimationCurveBlob
	{
		public BlobArray<float> KeyframesTime;
		public BlobArray<KeyframeData> KeyframesData;
		public AnimationCurveType CurveType;
	}
}
