/*
 * Plain record linking a built AI entity to its dynamics entity and its behaviour id.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct BuiltAiInfo
    {
        public Entity AiEntity;
        public Entity DynamicsEntity;
        public AiBehaviourId BehaviourId;
    }
}
