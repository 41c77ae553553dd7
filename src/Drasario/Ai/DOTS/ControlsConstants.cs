/*
 * Start capacity for the reaction-time history buffer's in-chunk storage.
 */
namespace Drasario.Ai.DOTS
{
    public static class ControlsConstants
    {
        public const int REACTION_TIME_HISTORY_START_CAPACITY = 20;
    }
}
