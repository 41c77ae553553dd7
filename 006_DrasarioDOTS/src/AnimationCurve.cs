using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.DOTS
{
    /// <summary>
    /// The keys of an authored curve in blob memory, read by AnimationCurveEvaluator from jobs.
    /// Times are sorted in increasing order.
    /// </summary>
    public struct AnimationCurveBlob
    {
        public BlobArray<float> KeyframesTime;
        public BlobArray<float> KeyframesValue;
        public BlobArray<float> KeyframesInTangent;
        public BlobArray<float> KeyframesOutTangent;
    }

    /// <summary>
    /// An unmanaged curve that jobs can sample: a reference to an AnimationCurveBlob. Whoever
    /// created the blob (CurveConversion.ToDotsAnimationCurve) releases it with Dispose; a curve
    /// set from a shared blob reference must not be disposed by each holder.
    /// </summary>
    public struct AnimationCurve : IDisposable
    {
        private BlobAssetReference<AnimationCurveBlob> _curveBlob;

        public bool IsCreated => _curveBlob.IsCreated;

        public void SetAnimationCurveBlobAssetRef(BlobAssetReference<AnimationCurveBlob> curveBlob) => _curveBlob = curveBlob;

        public BlobAssetReference<AnimationCurveBlob> GetAnimationCurveBlobAssetRef() => _curveBlob;

        public void Dispose()
        {
            if (_curveBlob.IsCreated)
            {
                _curveBlob.Dispose();
            }
            _curveBlob = default;
        }
    }

    /// <summary>
    /// Samples a curve as the engine does: cubic Hermite between keys from their tangents, held
    /// at the first and last values outside the keys, a step where a tangent is infinite.
    /// </summary>
    public static class AnimationCurveEvaluator
    {
        public static float Evaluate(float time, ref AnimationCurve curve) => Evaluate(time, curve.GetAnimationCurveBlobAssetRef());

        public static float Evaluate(float time, in BlobAssetReference<AnimationCurveBlob> curveBlob)
        {
            if (!curveBlob.IsCreated)
            {
                return 0.0f;
            }
            ref AnimationCurveBlob curve = ref curveBlob.Value;
            int count = curve.KeyframesTime.Length;
            if (count == 0)
            {
                return 0.0f;
            }
            if (count == 1 || time <= curve.KeyframesTime[0])
            {
                return curve.KeyframesValue[0];
            }
            if (time >= curve.KeyframesTime[count - 1])
            {
                return curve.KeyframesValue[count - 1];
            }

            int right = 1;
            while (curve.KeyframesTime[right] < time)
            {
                ++right;
            }
            int left = right - 1;

            float t0 = curve.KeyframesTime[left];
            float t1 = curve.KeyframesTime[right];
            float v0 = curve.KeyframesValue[left];
            float v1 = curve.KeyframesValue[right];
            float outTangent = curve.KeyframesOutTangent[left];
            float inTangent = curve.KeyframesInTangent[right];
            if (float.IsInfinity(outTangent) || float.IsInfinity(inTangent))
            {
                return v0;
            }

            float dt = t1 - t0;
            if (dt <= 0.0f)
            {
                return v1;
            }
            float t = (time - t0) / dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float m0 = outTangent * dt;
            float m1 = inTangent * dt;
            return (2.0f * t3 - 3.0f * t2 + 1.0f) * v0 + (t3 - 2.0f * t2 + t) * m0
                 + (-2.0f * t3 + 3.0f * t2) * v1 + (t3 - t2) * m1;
        }
    }

    /// <summary>
    /// Copies an authored curve's keys into blob memory. A null curve gives no keys, which
    /// evaluates to 0.
    /// </summary>
    public static class CurveConversion
    {
        public static AnimationCurve ToDotsAnimationCurve(UnityEngine.AnimationCurve animationCurve)
        {
            var blobBuilder = new BlobBuilder(Allocator.Temp);
            ref var root = ref blobBuilder.ConstructRoot<AnimationCurveBlob>();
            FillAnimationCurveBlob(animationCurve, ref blobBuilder, ref root);
            var curve = new AnimationCurve();
            curve.SetAnimationCurveBlobAssetRef(blobBuilder.CreateBlobAssetReference<AnimationCurveBlob>(Allocator.Persistent));
            blobBuilder.Dispose();
            return curve;
        }

        public static void FillAnimationCurveBlob(UnityEngine.AnimationCurve animationCurve, ref BlobBuilder blobBuilder, ref AnimationCurveBlob curveBlob)
        {
            UnityEngine.Keyframe[] keys = animationCurve != null ? animationCurve.keys : Array.Empty<UnityEngine.Keyframe>();
            var times = blobBuilder.Allocate(ref curveBlob.KeyframesTime, keys.Length);
            var values = blobBuilder.Allocate(ref curveBlob.KeyframesValue, keys.Length);
            var inTangents = blobBuilder.Allocate(ref curveBlob.KeyframesInTangent, keys.Length);
            var outTangents = blobBuilder.Allocate(ref curveBlob.KeyframesOutTangent, keys.Length);
            for (int i = 0; i < keys.Length; ++i)
            {
                times[i] = keys[i].time;
                values[i] = keys[i].value;
                inTangents[i] = keys[i].inTangent;
                outTangents[i] = keys[i].outTangent;
            }
        }
    }
}
