using System;
using Unity.Entities;

namespace Drasario.DOTS
{
	/// <summary>
	/// Unmanaged handle on a baked curve blob, sampled by AnimationCurveEvaluator. It remembers
	/// the last segment it was sampled in, so passing it by ref speeds up nearby samples.
	/// </summary>
	public struct AnimationCurve : IDisposable
	{
		BlobAssetReference<AnimationCurveBlob> _curveBlob;
		internal int LastSegmentIndex;

		public bool IsCreated => _curveBlob.IsCreated;

		public void SetAnimationCurveBlobAssetRef(BlobAssetReference<AnimationCurveBlob> curveBlob)
		{
			_curveBlob = curveBlob;
			LastSegmentIndex = 0;
		}

		public BlobAssetReference<AnimationCurveBlob> GetAnimationCurveBlobAssetRef() => _curveBlob;

		/// <summary>
		/// Frees the blob: only for a curve that owns it (made by CurveConversion.ToDotsAnimationCurve).
		/// </summary>
		public void Dispose()
		{
			if (_curveBlob.IsCreated)
			{
				_curveBlob.Dispose();
			}
			_curveBlob = default;
		}
	}
}
