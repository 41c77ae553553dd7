/*
 * Plain pair of a curve radius and a maximum velocity value.
 */
namespace Drasario.Vehicle.DOTS
{
    public struct NativeMaxCurveVelocityData
    {
        public float CurveRadius;
        public float MaxVelocity;
    }
}
