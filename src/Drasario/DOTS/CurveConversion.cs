using Unity.Collections;
using Unity.Entities;

namespace Drasario.DOTS
{
	/// <summary>
	/// Bakes an editor curve into an AnimationCurveBlob.
	/// </summary>
	public static class CurveConversion
	{
		/// <summary>
		/// Builds a blob of its own (persistent); the returned curve must be disposed by its owner.
		/// </summary>
		public static AnimationCurve ToDotsAnimationCurve(UnityEngine.AnimationCurve sourceCurve)
		{
			var blobBuilder = new BlobBuilder(Allocator.Temp);
			ref AnimationCurveBlob root = ref blobBuilder.ConstructRoot<AnimationCurveBlob>();
			FillAnimationCurveBlob(sourceCurve, ref blobBuilder, ref root);
			// The persistent reference outlives the builder, which is disposed right after, so
			// only the temporary building memory is freed there.
			var curveBlob = blobBuilder.CreateBlobAssetReference<AnimationCurveBlob>(Allocator.Persistent);
			blobBuilder.Dispose();

			var curve = new AnimationCurve();
			curve.SetAnimationCurveBlobAssetRef(curveBlob);
			return curve;
		}

		public static void FillAnimationCurveBlob(UnityEngine.AnimationCurve sourceCurve, ref BlobBuilder blobBuilder, ref AnimationCurveBlob curveBlob)
		{
			// A null source curve yields a blob with zero keys and the Hermite type.
			UnityEngine.Keyframe[] keys = sourceCurve != null ? sourceCurve.keys : new UnityEngine.Keyframe[0];
			var times = blobBuilder.Allocate(ref curveBlob.KeyframesTime, keys.Length);
			var datas = blobBuilder.Allocate(ref curveBlob.KeyframesData, keys.Length);
			// The whole blob starts as Hermite and switches to Bezier as soon as any key has a
			// weighted side. For example, three keys where only the second has WeightedMode.In
			// make the whole blob Bezier.
			curveBlob.CurveType = AnimationCurveType.Hermite;

			for (int i = 0; i < keys.Length; i++)
			{
				UnityEngine.Keyframe key = keys[i];
				bool inWeighted = (key.weightedMode & UnityEngine.WeightedMode.In) != 0;
				bool outWeighted = (key.weightedMode & UnityEngine.WeightedMode.Out) != 0;
				if (inWeighted || outWeighted)
				{
					curveBlob.CurveType = AnimationCurveType.Bezier;
				}

				times[i] = key.time;
				// An unweighted side gets KeyframeData.DEFAULT_WEIGHT. In the example above, the
				// second key keeps its own inWeight but takes the default out weight, and the
				// other two keys take the default on both sides.
				datas[i] = new KeyframeData
				{
					Value = key.value,
					InTangent = key.inTangent,
					OutTangent = key.outTangent,
					InWeight = inWeighted ? key.inWeight : KeyframeData.DEFAULT_WEIGHT,
					OutWeight = outWeighted ? key.outWeight : KeyframeData.DEFAULT_WEIGHT,
				};
			}
		}
	}
}
