/*
 * Bit flags 1 and 2 that can be combined, giving 3 when both are set.
 */
using System;

namespace Drasario.Vehicle
{
    [Flags]
    public enum ShaftAnchorFlag
    {
        SettingsUpdated            = 1 << 0,
        OutputVelocityControlled   = 1 << 1,
    }
}
