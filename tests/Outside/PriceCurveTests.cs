using Purchase;
using Xunit;

namespace Drasario.Tests.Outside
{
    /// <summary>
    /// The price curves of the purchase descriptions: a pivot curve reaches the pivot cost at the
    /// pivot quantity, and a Bezier curve maps its clamped input range onto its output range.
    /// </summary>
    public class PriceCurveTests
    {
        [Fact]
        public void PivotCurveReachesThePivotCostAtThePivotQuantity()
        {
            var pivot = new PivotModifier("pivot", 100f, 100f, 1f);

            Assert.Equal(10f, pivot.Compute(1f, 10f), 3);
            Assert.Equal(100f, pivot.Compute(100f, 10f), 2);
        }

        [Fact]
        public void BezierCurveClampsItsInputAndScalesToTheOutputRange()
        {
            var curve = new BezierModifier("curve", 1f, 0f, 0.33f, 0.66f, 1f, 10f, 20f, 100f, 200f, 1f);

            Assert.Equal(100f, curve.Compute(10f), 3);
            Assert.Equal(149.625f, curve.Compute(15f), 2);
            Assert.Equal(200f, curve.Compute(20f), 3);
            Assert.Equal(100f, curve.Compute(-5f), 3);
            Assert.Equal(200f, curve.Compute(50f), 3);
        }
    }
}
