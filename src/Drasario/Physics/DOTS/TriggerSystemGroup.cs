/*
 * Declares an ECS system group that runs inside the post-physics update group.
 */
using Unity.Entities;

namespace Drasario.Physics.DOTS
{
    [UpdateInGroup(typeof(PostPhysicsUpdateSystemGroup))]
    public partial class TriggerSystemGroup : ComponentSystemGroup
    {
        [UnityEngine.Scripting.Preserve]
        public TriggerSystemGroup() { }
    }
}
