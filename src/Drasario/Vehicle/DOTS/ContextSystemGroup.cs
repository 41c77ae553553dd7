/*
 * Empty system group placed inside PostDynamicsUpdateSystemGroup; the Preserve attribute keeps its
 * constructor from being stripped from builds.
 */
using Drasario.Physics.Dynamics;
using Unity.Entities;
using UnityEngine.Scripting;

namespace Drasario.Vehicle.DOTS
{
    [UpdateInGroup(typeof(PostDynamicsUpdateSystemGroup))]
    public class ContextSystemGroup : ComponentSystemGroup
    {
        [Preserve]
        public ContextSystemGroup()
        {
        }
    }
}
