using Unity.Entities;

namespace Drasario.GCU3.Dynamics
{
    /// <summary>
    /// Marks the trigger entity a traffic car carries for grazing detection; the grazing trigger
    /// system queries it.
    /// </summary>
    public struct GrazingTriggerTag : IComponentData
    {
    }

    /// <summary>
    /// Keeps an entity out of the highway return-to-track triggers.
    /// </summary>
    public struct BackOnTrackIgnoreTag : IComponentData
    {
    }

    /// <summary>
    /// Asks for the collider links of a dynamics entity to be added, as for a player vehicle.
    /// </summary>
    public struct ColliderLinkAddTag : IComponentData
    {
    }
}
