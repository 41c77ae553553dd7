namespace Drasario.TrackCommon
{
    public static class TriangleAlignmentExtensions
    {
        /// <summary>
        /// Rounds a count of indices up to whole triangles (a multiple of 3).
        /// </summary>
        public static int AlignOnTriangle(this int value)
        {
            return (value + 2) / 3 * 3;
        }
    }
}
