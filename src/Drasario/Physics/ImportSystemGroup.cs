/*
 * A system group updated within PreFixedStepSimulationSystemGroup, with a constructor preserved
 * against code stripping.
 */
using Unity.Entities;
using UnityEngine.Scripting;
using Drasario.DOTS;

namespace Drasario.Physics
{
    [UpdateInGroup(typeof(PreFixedStepSimulationSystemGroup))]
    public class ImportSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public ImportSystemGroup() {}
    }
}
