/*
 * Three conditions numbered 0 to 2 by declaration order, so POSITION is the default.
 */
namespace Drasario.Vehicle.DOTS
{
    public enum CounterSteeringTriggeringCondition
    {
        POSITION,
        POSITION_AND_VELOCITY,
        IGNORED,
    }
}
