namespace Drasario.Common
{
    /// <summary>
    /// Range tests on numbers.
    /// </summary>
    public static class NumericalExtensions
    {
        /// <summary>
        /// True when value lies between min and max, both included.
        /// </summary>
        public static bool IsContained(this float value, float min, float max)
        {
            return value >= min && value <= max;
        }

        /// <summary>
        /// Value brought into [min, max].
        /// </summary>
        public static float Clamp(this float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
