using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Drasario.GCU3.Ai.DOTS.Utils
{
    public static class Utils
    {
        /// <summary>
        /// The absolute value of a / b, e.g. the ratio of two curvature radii whatever their signs.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static float DivideAndGetAbs(float a, float b)
        {
            return math.abs(a / b);
        }
    }
}
