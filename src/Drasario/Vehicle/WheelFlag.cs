/*
 * Bit flags for a wheel: position in bits 11 to 14, forcing modes in bits 15 to 18 and state bits
 * 19 to 23, leaving bits 0 to 10 unused by this enum; combinations such as Front | Left are valid.
 */
using System;

namespace Drasario.Vehicle
{
    [Flags]
    public enum WheelFlag
    {
        Front = 1 << 11,
        Rear  = 1 << 12,
        Left  = 1 << 13,
        Right = 1 << 14,

        GroundForced                    = 1 << 15,
        ForcedAtRest                    = 1 << 16,
        ForcedAtClampedLowerStop        = 1 << 17,
        ForcedAtUpperStop               = 1 << 18,
        /// <summary>
        /// Union of the four forcing bits, 491520; (flags &amp; Forced) != 0 holds when any one of
        /// them is set, while == Forced needs all four.
        /// </summary>
        Forced = GroundForced | ForcedAtRest | ForcedAtClampedLowerStop | ForcedAtUpperStop,

        GyroscopicEffectEnabled         = 1 << 19,
        IntoLowerStop                   = 1 << 20,
        IntoUpperStop                   = 1 << 21,
        SlippingLaterally               = 1 << 22,
        SlippingLongitudinally          = 1 << 23
    }
}
