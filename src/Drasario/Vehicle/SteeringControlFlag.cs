/*
 * Flags enum with a single bit, Damped equal to 1; zero means no flags.
 */
using System;

namespace Drasario.Vehicle
{
    [Flags]
    public enum SteeringControlFlag
    {
        Damped = 1 << 0,
    }
}
