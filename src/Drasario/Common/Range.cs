namespace Drasario.Common
{
    /// <summary>
    /// Closed interval [Min, Max] of floats; Length is Max - Min.
    /// </summary>
    [System.Serializable]
    public struct Range
    {
        public float Min;
        public float Max;

        public Range( float min, float max )
        {
            Min = min;
            Max = max;
        }

        public float Length { get { return Max - Min; } }
    }
}
