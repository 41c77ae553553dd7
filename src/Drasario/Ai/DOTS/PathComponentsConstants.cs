/*
 * Start capacities for path-related buffers; RacingLinePathNodeData uses the path capacity of 30.
 */
namespace Drasario.Ai.DOTS
{
    internal static class PathComponentsConstants
    {
        public const int PATH_START_CAPACITY = 30;
        public const int CURVES_START_CAPACITY = 3;
        public const int DATA_POINTS_START_CAPACITY = 10;
    }
}
