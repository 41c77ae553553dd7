/*
 * Internal command pairing an AI entity with the clamped velocity data to set on it.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
    internal struct SetClampedVelocityDataCommand
    {
        public Entity AiEntity;
        public ClampedVelocityData ClampedVelocityData;
    }
}
