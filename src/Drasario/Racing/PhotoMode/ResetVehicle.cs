/*
 * Photo mode vehicle reset targets, position or rotation; POSITION is zero.
 */
namespace Drasario.Racing.PhotoMode
{
    public enum ResetVehicle
    {
        POSITION,
        ROTATION,
    }
}
