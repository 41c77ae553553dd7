/*
 * Static helpers for aerodynamic forces and coefficients. Both coefficient methods first fold yaw
 * angles above 90° back into 0–90°, then return a linear or piecewise linear value of that angle,
 * which a caller can pass to StantardAerodynamicForce.
 */
using Drasario.Common;
using static Unity.Mathematics.math;

namespace Drasario.Vehicle
{
    public static class AerodynamicsUtils
    {
        public static float StantardAerodynamicForce(float airDensity, float referenceAera, float aerodynamicCoefficient, float speed)
        {
            // Computes half density times area times coefficient times the square of speed, so the
            // sign of speed does not matter; e.g. 1.2, 2 and 0.3 at speed 10 give 0.5 × 1.2 × 2 ×
            // 0.3 × 100 = 36.
            return 0.5f * airDensity * referenceAera * aerodynamicCoefficient * pow(speed, 2.0f);
        }

        public static float RealDragCoefficient(float boundedYawAngleInDeg, float nominalDragCoefficient, float maxDragCoefficient, float maxDragCoefficientBoundedYawAngleInDeg)
        {
            if(boundedYawAngleInDeg > 90.0f)
            {
                boundedYawAngleInDeg = 180.0f - boundedYawAngleInDeg; // We want to keep the positive angle between 0 and 90 and not 90 and 180
            }

            if(boundedYawAngleInDeg < maxDragCoefficientBoundedYawAngleInDeg)
            {
                // Rises linearly from the nominal value at 0° to the maximum at the peak angle;
                // e.g. nominal 0.3, max 0.9, peak 30° and angle 15° give 0.6.
                return ((maxDragCoefficient - nominalDragCoefficient) / maxDragCoefficientBoundedYawAngleInDeg) * boundedYawAngleInDeg + nominalDragCoefficient;
            }

            // Falls linearly from the maximum at the peak angle to 0 at 90°, where the two terms
            // cancel.
            return -(maxDragCoefficient / (90.0f - maxDragCoefficientBoundedYawAngleInDeg)) * boundedYawAngleInDeg + (90.0f * maxDragCoefficient) / (90.0f - maxDragCoefficientBoundedYawAngleInDeg);
        }

        public static float RealSideForceCoefficient(float boundedYawAngleInDeg, float nominalSideForceCoefficient)
        {
            if (boundedYawAngleInDeg > 90.0f)
            {
                boundedYawAngleInDeg = 180.0f - boundedYawAngleInDeg; // We want to keep the positive angle between 0 and 90 and not 90 and 180
            }

            return nominalSideForceCoefficient * Constants.Inv90Deg* boundedYawAngleInDeg;
        }
    }
}
