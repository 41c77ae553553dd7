/*
 * Derives a wheel's axle and side from its enum index: integer division by the wheels-per-axle
 * count gives the axle, the remainder gives the side.
 */
using Drasario.Common;

namespace Drasario.Vehicle
{
    public static class FourWheelElementUtils
    {
        public static FourWheelAxle ComputeAxle(FourWheel fourWheel)
        {
            return (FourWheelAxle)((int)fourWheel / Constants.NbWheelsInAxle);
        }

        public static AxleSide ComputeAxleSide(FourWheel fourWheel)
        {
            return (AxleSide)((int)fourWheel % Constants.NbWheelsInAxle);
        }
    }
}
