/*
 * Declares an empty ECS system group that updates inside PreDynamicsUpdateSystemGroup, so systems
 * assigned to it run as part of that group.
 */
using Drasario.Physics.Dynamics;

using Unity.Entities;

using UnityEngine.Scripting;

namespace Drasario.Vehicle.Input
{
    [UpdateInGroup(typeof(PreDynamicsUpdateSystemGroup))]
    public class VehicleInputSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public VehicleInputSystemGroup() { }
    }
}
