/*
 * Bit flags for deform settings: each member is a distinct bit from 0 to 18 in a uint, and members
 * can be combined with bitwise OR.
 */
using System;

namespace Drasario.TrackNetwork
{
    [Flags]
    public enum DeformFlags : uint
    {
        None = 0,
        NotMergeable = 1 << 0,
        IsLocator = 1 << 1,
        IsLocatorChild = 1 << 2,
        LockY = 1 << 3,
        Objects = 1 << 4,
        Transition = 1 << 5,
        Scale = 1 << 6,
        AmbiantOccluder = 1 << 7,
        NotDeformable = 1 << 8,
        Pivot = 1 << 9,
        NoChildren = 1 << 10,
        Animated = 1 << 11,
        Collision = 1 << 12,
        LocWater = 1 << 13,
        Audio = 1 << 14,
        LodGroup = 1 << 15,
        Tile = 1 << 16,
        Fixe = 1 << 17,
        Barrier = 1 << 18
    }
}
