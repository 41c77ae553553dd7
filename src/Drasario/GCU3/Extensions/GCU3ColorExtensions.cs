using UnityEngine;

namespace Drasario.GCU3.Extensions
{
    public static class GCU3ColorExtensions
    {
        /// <summary>
        /// The same colour with the given alpha.
        /// </summary>
        public static Color SetAlpha(this Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }
    }
}
