/*
 * Component naming a target entity and whether to ignore it; NULL is the default instance with
 * Entity.Null and the flag off.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    [System.Obsolete("This component is not used/updated anymore.")]
    public struct HeatmapInfluence : IComponentData
    {
        public Entity TargetEntity;
        public bool IgnoreCurrentTargetEntity;

        public static readonly HeatmapInfluence NULL = new HeatmapInfluence()
        {
            TargetEntity = Entity.Null,
            IgnoreCurrentTargetEntity = false,
        };
    }
}
