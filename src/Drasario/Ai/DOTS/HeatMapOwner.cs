/*
 * Names the entity that owns a heatmap, together with that owner's AI behaviour id.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct HeatMapOwner
    {
        public Entity ownerEntity;
        public AiBehaviourId aiBehaviourId;
    }
}
