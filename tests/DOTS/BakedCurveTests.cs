/*
 * Checks that curves converted with CurveConversion evaluate like the Unity curve they came from,
 * through both Evaluate overloads. Outside their keys the converted curves hold their end values.
 * A NativeCurve created without a source curve evaluates to the constant it was given. Each curve
 * is disposed at the end of its test.
 */
using Drasario.DOTS;
using Xunit;
using AnimationCurve = Drasario.DOTS.AnimationCurve;

namespace Drasario.Tests.DOTS
{
    /// <summary>
    /// Editor curves baked for jobs (CurveConversion / AnimationCurveEvaluator / NativeCurve) give
    /// the editor curve's values and hold the end values outside the keys.
    /// </summary>
    [Collection("Engine")]
    public class BakedCurveTests
    {
        [Fact]
        public void BakedCurveFollowsTheEditorCurveAndHoldsItsEnds()
        {
            var editorCurve = new UnityEngine.AnimationCurve(
                new UnityEngine.Keyframe(0f, 0f, 0f, 2f),
                new UnityEngine.Keyframe(1f, 1f, 0.5f, -1f),
                new UnityEngine.Keyframe(3f, 0.25f, 0f, 0f));
            // The keys sit at 0, 1 and 3 with different in and out tangents, so the sample times
            // cover the shapes of both segments.
            AnimationCurve curve = CurveConversion.ToDotsAnimationCurve(editorCurve);

            foreach (float time in new[] { 0.1f, 0.5f, 0.9f, 1.5f, 2.9f, 0.3f })
            {
                // Each sample must match the Unity curve to four decimal places.
                Assert.Equal(editorCurve.Evaluate(time), AnimationCurveEvaluator.Evaluate(time, ref curve), 4);
            }
            // Before the first key, the value holds the first key's 0.
            Assert.Equal(0f, AnimationCurveEvaluator.Evaluate(-5f, ref curve), 6);
            // After the last key, the value holds the last key's 0.25; this time it is read
            // through the blob reference overload.
            Assert.Equal(0.25f, AnimationCurveEvaluator.Evaluate(10f, curve.GetAnimationCurveBlobAssetRef()), 6);
            curve.Dispose();
            Assert.False(curve.IsCreated);
        }

        [Fact]
        public void NativeCurveWithoutSourceCurveIsTheConstant()
        {
            var nativeCurve = new NativeCurve();
            // A null source with 4 gives a curve that is created and returns 4 at any time, here
            // at 12.
            nativeCurve.CreateNewNativeCurve(null, 4f);

            Assert.True(nativeCurve.IsCreated);
            Assert.Equal(4f, nativeCurve.Evaluate(12f));
            nativeCurve.Dispose();
        }
    }
}
