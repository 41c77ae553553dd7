/*
 * Byte-backed driving modes: default, braking before a braking point, or in a curve.
 */
namespace Drasario.Ai.DOTS
{
    public enum DrivingStrategy : byte
    {
        Default = 0,
        BrakingBeforeBrakingPoint,
        InCurve,
    }
}
