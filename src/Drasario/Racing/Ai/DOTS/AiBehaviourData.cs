using Unity.Entities;

namespace Drasario.Racing.Ai.DOTS
{
    /// <summary>
    /// Links an AI behaviour entity to the physics entity of the actor it drives.
    /// </summary>
    public struct AiBehaviourData : IComponentData
    {
        public Entity actorPhysicsEntity;
    }
}
