/*
 * Linear is 0 and Angular is 1, so Count equals 2, the number of kinds.
 */
namespace Drasario.Vehicle
{
    public enum MotionType
    {
        Linear = 0,
        Angular,

        Count
    }
}
