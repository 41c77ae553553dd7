/*
 * Obsolete component wrapping one ControlsPosition. Any code that references it gets a compiler
 * warning.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    using System;

    [Obsolete("This component should be removed soon. Still used in some sample.")]
    public struct FinalDrivingControlTargets : IComponentData, IQueryTypeParameter
    {
        public ControlsPosition value;
    }
}
