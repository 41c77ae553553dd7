using Unity.Entities;

namespace Drasario.GCU3.Ai
{
    /// <summary>
    /// Marks the AI entity of a traffic car; the traffic systems query it and the overtaking
    /// systems look it up to tell traffic from opponents.
    /// </summary>
    public struct TrafficAiTag : IComponentData
    {
    }

    /// <summary>
    /// Marks the AI entity of a racing opponent.
    /// </summary>
    public struct OpponentAiTag : IComponentData
    {
    }
}
