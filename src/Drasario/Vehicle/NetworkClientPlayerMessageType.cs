/*
 * Byte-backed message types numbered 0 to 3, with Count equal to 4.
 */
namespace Drasario.Vehicle
{
    public enum NetworkClientPlayerMessageType : byte
    {
        LockedMotion,
        Motion,
        MotionReinitialized,
        TargetCommand,

        Count
    }
}
