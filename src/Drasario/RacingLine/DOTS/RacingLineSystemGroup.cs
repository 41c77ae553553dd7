/*
 * Groups racing line systems so they update within the post-begin fixed-step simulation group.
 */
using Drasario.DOTS;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Drasario.RacingLine.DOTS
{
    [UpdateInGroup(typeof(PostBeginFixedStepSimulationEntityCommandBufferSystemGroup))]
    public class RacingLineSystemGroup : ComponentSystemGroup
    {
        /// <summary>
        /// [Preserve] keeps this constructor from being stripped.
        /// </summary>
        [Preserve] public RacingLineSystemGroup() { }
    }
}
