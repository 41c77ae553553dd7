using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.DOTS
{
	/// <summary>
	/// Samples a baked curve. Outside its keys the curve holds the first or last key's value.
	/// </summary>
	public static class AnimationCurveEvaluator
	{
		public static float Evaluate(float time, ref AnimationCurve curve)
		{
			if (!curve.IsCreated)
			{
				return 0.0f;
			}

			ref AnimationCurveBlob blob = ref curve.GetAnimationCurveBlobAssetRef().Value;
			int segment = FindSegment(time, ref blob, curve.LastSegmentIndex);
			curve.LastSegmentIndex = math.max(segment, 0);
			return EvaluateSegment(time, ref blob, segment);
		}

		public static float Evaluate(float time, BlobAssetReference<AnimationCurveBlob> curveBlob)
		{
			if (!curveBlob.IsCreated)
			{
				return 0.0f;
			}

			ref AnimationCurveBlob blob = ref curveBlob.Value;
			return EvaluateSegment(time, ref blob, FindSegment(time, ref blob, 0));
		}

		/// <summary>
		/// Index of the key that starts the segment holding time; -1 before the first key, the
		/// last index after the last one.
		/// </summary>
		static int FindSegment(float time, ref AnimationCurveBlob blob, int hint)
		{
			int count = blob.KeyframesTime.Length;
			if (count == 0 || time < blob.KeyframesTime[0])
			{
				return -1;
			}
			if (time >= blob.KeyframesTime[count - 1])
			{
				return count - 1;
			}

			int index = math.clamp(hint, 0, count - 2);
			if (time >= blob.KeyframesTime[index] && time < blob.KeyframesTime[index + 1])
			{
				return index;
			}

			int low = 0, high = count - 1;
			while (high - low > 1)
			{
				int middle = (low + high) / 2;
				if (time < blob.KeyframesTime[middle])
				{
					high = middle;
				}
				else
				{
					low = middle;
				}
			}
			return low;
		}

		static float EvaluateSegment(float time, ref AnimationCurveBlob blob, int segment)
		{
			int count = blob.KeyframesTime.Length;
			if (count == 0)
			{
				return 0.0f;
			}
			if (segment < 0)
			{
				return blob.KeyframesData[0].Value;
			}
			if (segment >= count - 1)
			{
				return blob.KeyframesData[count - 1].Value;
			}

			float t0 = blob.KeyframesTime[segment];
			float t1 = blob.KeyframesTime[segment + 1];
			KeyframeData k0 = blob.KeyframesData[segment];
			KeyframeData k1 = blob.KeyframesData[segment + 1];
			float dt = t1 - t0;
			if (dt <= 0.0f)
			{
				return k1.Value;
			}
			// A stepped tangent holds the segment's start value.
			if (float.IsInfinity(k0.OutTangent) || float.IsInfinity(k1.InTangent))
			{
				return k0.Value;
			}

			float p1 = k0.Value + k0.OutWeight * dt * k0.OutTangent;
			float p2 = k1.Value - k1.InWeight * dt * k1.InTangent;
			float u = (time - t0) / dt;

			if (blob.CurveType == AnimationCurveType.Bezier)
			{
				u = SolveBezierParameter(u, k0.OutWeight, 1.0f - k1.InWeight);
			}

			float v = 1.0f - u;
			return v * v * v * k0.Value + 3.0f * v * v * u * p1 + 3.0f * v * u * u * p2 + u * u * u * k1.Value;
		}

		/// <summary>
		/// Finds the Bezier parameter whose normalized time is x, for control times 0, x1, x2, 1.
		/// The time is monotonic while x1 and x2 stay in 0..1, so bisection converges.
		/// </summary>
		static float SolveBezierParameter(float x, float x1, float x2)
		{
			x1 = math.clamp(x1, 0.0f, 1.0f);
			x2 = math.clamp(x2, 0.0f, 1.0f);
			float low = 0.0f, high = 1.0f, u = x;
			for (int i = 0; i < 32; i++)
			{
				float v = 1.0f - u;
				float bx = 3.0f * v * v * u * x1 + 3.0f * v * u * u * x2 + u * u * u;
				if (math.abs(bx - x) < 1e-6f)
				{
					break;
				}
				if (bx < x)
				{
					low = u;
				}
				else
				{
					high = u;
				}
				u = 0.5f * (low + high);
			}
			return u;
		}
	}
}
