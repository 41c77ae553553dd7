/*
 * Start capacity for the AiOpponentClrDistance buffer's in-chunk storage.
 */
namespace Drasario.Ai.DOTS
{
    public static class AiOpponentsConstants
    {
        public const int CLR_DISTANCE_START_CAPACITY = 10;
    }
}
