/*
 * Declares a system group placed first in DynamicsUpdateSystemGroup, ahead of the group's other
 * members.
 */
using Drasario.Physics.Dynamics;

using Unity.Entities;

using UnityEngine.Scripting;

namespace Drasario.Vehicle.DOTS
{
    [UpdateInGroup(typeof(DynamicsUpdateSystemGroup), OrderFirst = true)]
    public partial class PreDynamicsContextSystemGroup : ComponentSystemGroup
    {
        /// <summary>
        /// Preserve keeps this constructor from being stripped, since Entities creates groups
        /// through reflection.
        /// </summary>
        [Preserve]
        public PreDynamicsContextSystemGroup() { }
    }
}
