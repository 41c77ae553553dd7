using Unity.Entities;

namespace Drasario.Racing.DynamicsContext
{
    /// <summary>
    /// The surface under the car and its friction, as the leveled drift reads them.
    /// </summary>
    public struct LeveledDriftContext : IComponentData
    {
        public int surfaceId;
        public float frictionCoefficient;
    }
}
