/*
 * Empty serializable abstract base for parameter sets attached to override types.
 */
using System;

namespace Drasario.GCU3.OverrideZones
{
    [Serializable]
    public abstract class OverrideTypeParameters
    {
    }
}
