/*
 * Builds Unity AnimationCurves whose Hermite tangents are chosen so each segment comes out as a
 * simple quadratic or a smoothstep. It also edits curves in place: it can set tangents to the
 * slopes towards neighbouring keys, scale time and value, and sum two curves. Edits copy the keys
 * into a list, change the Keyframe copies and assign the whole array back, because Keyframe is a
 * struct read out of the curve. AddAnimationCurves merges both key lists by time. Where only one
 * curve has a key, it uses the private helpers to sample the other curve, with tangents estimated
 * by finite differences.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Physics
{
    public static class AnimationCurveHelper
    {
        /// <summary>
        /// The value stays 0 from time 0 to threshold, because the threshold key has flat tangents.
        /// It then rises as maxValue·u², with u = (time − threshold)/(thresholdMax − threshold),
        /// because a Hermite segment from slope 0 to end slope 2·maxValue/(thresholdMax −
        /// threshold) reduces to that quadratic. Example: threshold 1, thresholdMax 3 and maxValue
        /// 8 give 2 at time 2 and 8 at time 3.
        /// </summary>
        public static AnimationCurve AnimationCurveIncreasingThreshold(float maxValue, float threshold, float thresholdMax)
        {
            AnimationCurve animationCurve = new AnimationCurve
            (
                new Keyframe(0.0f, 0.0f),
                new Keyframe(threshold, 0.0f, 0.0f, 0.0f),
                new Keyframe(thresholdMax, maxValue, 2.0f * maxValue / (thresholdMax - threshold), 0.0f)
            );

            return animationCurve;
        }

        /// <summary>
        /// A flat start combined with the end slope 2·(minValue − 1) makes the segment exactly 1 +
        /// (minValue − 1)·t² on [0, 1]. For minValue 0.2, time 0.5 gives 0.8.
        /// </summary>
        public static AnimationCurve AnimationCurveDecaying(float minValue)
        {
            AnimationCurve animationCurve = new AnimationCurve
            (
                new Keyframe(0.0f, 1.0f), // value 1 at time 0
                new Keyframe(1.0f, minValue, 2.0f * (minValue - 1.0f), 2.0f * (minValue - 1.0f)) // value min at time 1, slope are 2 * (minValue - 1) both left and right at this point
            );

            return animationCurve;
        }
        
        /// <summary>
        /// Uses the same construction as AnimationCurveDecaying and gives maxValue·t² on [0, 1].
        /// For maxValue 4, time 0.5 gives 1.
        /// </summary>
        public static AnimationCurve AnimationCurveIncreasing(float maxValue)
        {
            AnimationCurve animationCurve = new AnimationCurve
            (
                new Keyframe(0.0f, 0.0f), // value 0 at time 0
                new Keyframe(1.0f, maxValue, 2.0f * maxValue, 2.0f * maxValue) // value max at time 1, slope are 2 * maxValue both left and right at this point
            );

            return animationCurve;
        }

        /// <summary>
        /// The start slope 2·(endValue − startValue)/endAbscissa with a flat end key gives
        /// startValue + (endValue − startValue)·(2u − u²), where u = time/endAbscissa. The curve
        /// therefore reaches endValue with zero slope. Example: endAbscissa 2, startValue 10 and
        /// endValue 0 give 2.5 at time 1.
        /// </summary>
        public static AnimationCurve AnimationCurveQuadraticDecaying(float endAbscissa, float startValue, float endValue) // do not use with end abscissa = 0.0f
        {
            AnimationCurve animationCurve = new AnimationCurve
            (
                new Keyframe(0.0f, startValue, 2.0f * (endValue - startValue) / endAbscissa, 2.0f * (endValue - startValue) / endAbscissa), // start value at time 0, slope are 2 * (endValue - startValue) / endAbscissa both left and right at this point
                new Keyframe(endAbscissa, endValue) // end value at time endAbscissa
            );

            return animationCurve;
        }

        /// <summary>
        /// Flat tangents at both keys give the smoothstep startValue + (endValue − startValue)·(3u²
        /// − 2u³), where u = time/endAbscissa. At the midpoint the value is the average of the two
        /// values.
        /// </summary>
        public static AnimationCurve EaseInOut(float endAbscissa, float startValue, float endValue) // do not use with end abscissa = 0.0f
        {
            AnimationCurve animationCurve = new AnimationCurve
            (
                new Keyframe(0.0f, startValue, 0.0f, 0.0f), // start value at time 0, flat tangents
                new Keyframe(endAbscissa, endValue, 0.0f, 0.0f) // end value at time endAbscissa, flat tangents
            );

            return animationCurve;
        }

        /// <summary>
        /// Sets each tangent to the straight-line slope towards its neighbour. Inner keys get both
        /// tangents; the first key gets only its out tangent and the last key only its in tangent,
        /// and the other side keeps its old value. Key times and values are not changed. A curve
        /// with zero or one key is returned untouched, since there is no neighbour to measure.
        /// </summary>
        public static void MakeAnimationCurveTangentsBrokenAndLinear(AnimationCurve animationCurve)
        {
            if (animationCurve.length <= 1)
            {
                return;
            }

            List<Keyframe> keys = new List<Keyframe>();

            for (int i = 0; i < animationCurve.length; i++)
            {
                Keyframe keyFrame = animationCurve[i];

                // Neighbours are read from the curve itself, not from the list, so every slope is
                // measured between original keys. Example: keys (0,0), (1,2), (3,2) give the
                // middle key an inTangent of 2 and an outTangent of 0.
                if (i > 0 && i != animationCurve.length - 1)
                {
                    Keyframe nextKeyFrame = animationCurve[i + 1];
                    Keyframe previousKeyFrame = animationCurve[i - 1];

                    float approximatedSlopePreviousKeyFrame = (keyFrame.value - previousKeyFrame.value) / (keyFrame.time - previousKeyFrame.time);
                    float approximatedSlopeNextKeyFrame = (nextKeyFrame.value - keyFrame.value) / (nextKeyFrame.time - keyFrame.time);

                    keyFrame.inTangent = approximatedSlopePreviousKeyFrame;
                    keyFrame.outTangent = approximatedSlopeNextKeyFrame;
                }
                else if (i == 0)
                {
                    Keyframe nextKeyFrame = animationCurve[i + 1];
                    float approximatedSlopeNextKeyFrame = (nextKeyFrame.value - keyFrame.value) / (nextKeyFrame.time - keyFrame.time);
                    keyFrame.outTangent = approximatedSlopeNextKeyFrame;
                }
                else if (i == animationCurve.length - 1)
                {
                    Keyframe previousKeyFrame = animationCurve[i - 1];
                    float approximatedSlopePreviousKeyFrame = (keyFrame.value - previousKeyFrame.value) / (keyFrame.time - previousKeyFrame.time);
                    keyFrame.inTangent = approximatedSlopePreviousKeyFrame;
                }

                keys.Add(keyFrame);
            }

            // The edited copies take effect only when this assignment replaces all keys at once.
            animationCurve.keys = keys.ToArray();
        }

        /// <summary>
        /// A curve counts as valid only when it exists and holds at least one key.
        /// </summary>
        public static bool IsValidAnimationCurve(AnimationCurve animationCurve)
        {
            return animationCurve != null && animationCurve.keys != null && animationCurve.keys.Length > 0;
        }

        /// <summary>
        /// Multiplies key times and values in place. A curve that fails IsValidAnimationCurve is
        /// left as it is.
        /// </summary>
        public static void ScaleAnimationCurve(AnimationCurve animationCurve, float timeScale = 1.0f, float valueScale = 1.0f)
        {
            if(!IsValidAnimationCurve(animationCurve))
            {
                return;
            }

            // A tangent is value per unit of time, so it scales by valueScale/timeScale. Example:
            // timeScale 2 and valueScale 3 turn a tangent of 1 into 1.5.
            float tangentsScale = valueScale / timeScale;
            int keyFramesCount = animationCurve.keys.Length;

            List<Keyframe> keys = new List<Keyframe>();

            for (int i = 0; i < keyFramesCount; i++)
            {
                Keyframe keyFrame = animationCurve.keys[i];
                keyFrame.time *= timeScale;
                keyFrame.value *= valueScale;
                keyFrame.inTangent *= tangentsScale;
                keyFrame.outTangent *= tangentsScale;

                keys.Add(keyFrame);
            }

            animationCurve.keys = keys.ToArray();
        }

        /// <summary>
        /// Returns a new curve with a key at every key time of either input, each key holding the
        /// sum of both curves at that time; the inputs are only read. The merge relies on each keys
        /// array being in time order, which AnimationCurve keeps. Example: keys at 0 and 1 in the
        /// first curve and a key at 0.5 in the second give result keys at 0, 0.5 and 1.
        /// </summary>
        public static AnimationCurve AddAnimationCurves(AnimationCurve firstAnimationCurve, AnimationCurve secondAnimationCurve, float tangentStep = 0.05f)
        {
            AnimationCurve animationCurve = new AnimationCurve();

            Keyframe[] firstAnimationCurveKeyFrames = firstAnimationCurve.keys;
            Keyframe[] secondAnimationCurveKeyFrames = secondAnimationCurve.keys;

            int firstAnimationCurveKeyFramesLength = firstAnimationCurveKeyFrames.Length;
            int secondAnimationCurveKeyFramesLength = secondAnimationCurveKeyFrames.Length;

            int firstAnimationCurrentKeyFrameIndex = 0;
            int secondAnimationCurrentKeyFrameIndex = 0;

            while (firstAnimationCurrentKeyFrameIndex < firstAnimationCurveKeyFramesLength || secondAnimationCurrentKeyFrameIndex < secondAnimationCurveKeyFramesLength)
            {
                // An exhausted list reports float.MaxValue, so the other list wins every
                // comparison until both lists are consumed.
                float firstAnimationCurveKeyFrameTime = firstAnimationCurrentKeyFrameIndex < firstAnimationCurveKeyFramesLength ? firstAnimationCurveKeyFrames[firstAnimationCurrentKeyFrameIndex].time : float.MaxValue;
                float secondAnimationCurveKeyFrameTime = secondAnimationCurrentKeyFrameIndex < secondAnimationCurveKeyFramesLength ? secondAnimationCurveKeyFrames[secondAnimationCurrentKeyFrameIndex].time : float.MaxValue;

                // The earlier key is taken. The curve that has no key at that time is sampled
                // through ComputeApproximateKeyFrame, so its value and slopes are added in.
                if (firstAnimationCurveKeyFrameTime < secondAnimationCurveKeyFrameTime)
                {
                    animationCurve.AddKey(AddKeyFrames(firstAnimationCurveKeyFrames[firstAnimationCurrentKeyFrameIndex], ComputeApproximateKeyFrame(secondAnimationCurve, firstAnimationCurveKeyFrameTime, tangentStep)));
                    firstAnimationCurrentKeyFrameIndex++;
                }
                else if (firstAnimationCurveKeyFrameTime > secondAnimationCurveKeyFrameTime)
                {
                    animationCurve.AddKey(AddKeyFrames(secondAnimationCurveKeyFrames[secondAnimationCurrentKeyFrameIndex], ComputeApproximateKeyFrame(firstAnimationCurve, secondAnimationCurveKeyFrameTime, tangentStep)));
                    secondAnimationCurrentKeyFrameIndex++;
                }
                else
                {
                    // Equal times add the two stored keys directly and advance both indices, so no
                    // duplicate key is created.
                    animationCurve.AddKey(AddKeyFrames(firstAnimationCurveKeyFrames[firstAnimationCurrentKeyFrameIndex], secondAnimationCurveKeyFrames[secondAnimationCurrentKeyFrameIndex]));
                    firstAnimationCurrentKeyFrameIndex++;
                    secondAnimationCurrentKeyFrameIndex++;
                }
            }

            return animationCurve;
        }

        /// <summary>
        /// Builds a key at the given time holding the curve's value there. Its in and out tangents
        /// are estimated by backward and forward differences over tangentStep.
        /// </summary>
        private static Keyframe ComputeApproximateKeyFrame(AnimationCurve animationCurve, float time, float tangentStep)
        {
            return new Keyframe(time, animationCurve.Evaluate(time), ComputeApproximateLeftTangent(animationCurve, time, tangentStep), ComputeApproximateRightTangent(animationCurve, time, tangentStep));
        }

        private static Keyframe AddKeyFrames(Keyframe firstKeyFrame, Keyframe secondKeyFrame)
        {
            Keyframe keyFrame = new Keyframe(firstKeyFrame.time, firstKeyFrame.value + secondKeyFrame.value, firstKeyFrame.inTangent + secondKeyFrame.inTangent, firstKeyFrame.outTangent + secondKeyFrame.outTangent);

            return keyFrame;
        }

        /// <summary>
        /// Forward difference: with tangentStep 0.05 it is (f(t + 0.05) − f(t)) / 0.05.
        /// ComputeApproximateLeftTangent is the backward counterpart, so a kink at t gives
        /// different left and right slopes.
        /// </summary>
        private static float ComputeApproximateRightTangent(AnimationCurve animationCurve, float time, float tangentStep)
        {
            return (animationCurve.Evaluate(time + tangentStep) - animationCurve.Evaluate(time)) / tangentStep;
        }

        private static float ComputeApproximateLeftTangent(AnimationCurve animationCurve, float time, float tangentStep)
        {
            return (animationCurve.Evaluate(time) - animationCurve.Evaluate(time - tangentStep)) / tangentStep;
        }
    }
}
