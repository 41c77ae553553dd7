/*
 * Maps between a wheel index and its axle and side, with two sides per axle: wheel = axle × 2 +
 * side. For example, wheel 3 gives axle 3 / 2 = 1 and side 3 % 2 = 1.
 */
using UnityEngine;

namespace Drasario.Vehicle
{
    public static class FourWheelElementHelper
    {
        public static FourWheelAxle ComputeAxle(this FourWheel fourWheel)
        {
            return (FourWheelAxle)((int)(fourWheel) / 2);
        }
        
        public static AxleSide ComputeAxleSide(this FourWheel fourWheel)
        {
            return (AxleSide)((int)(fourWheel) % 2);
        }

        public static FourWheel ComputeFourWheel(FourWheelAxle fourWheelAxle, AxleSide axleSide)
        {
            return (FourWheel)((int)(fourWheelAxle) * 2 + (int)(axleSide));
        }
    }
}
