/*
 * Reasons numbered 0 to 3 by declaration order; Count equals 4, the number of reasons.
 */
namespace Drasario.Vehicle
{
    public enum NetworkClientPlayerSwitchOpponentsToAI
    {
        Disconnection,
        MaxLagTimeReached,
        MotionExtrapolationFailedAtStart,
        MotionExtrapolationFailed,

        Count
    }
}
