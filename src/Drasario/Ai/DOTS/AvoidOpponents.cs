/*
 * Flag component turning opponent avoidance on or off for an entity.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    public struct AvoidOpponents : IComponentData, IQueryTypeParameter
    {
        public bool enabled;
    }
}
