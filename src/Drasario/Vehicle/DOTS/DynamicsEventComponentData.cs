using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    // Tags put on a vehicle entity while a handler listens to that kind of event: only tagged
    // active cars are read by DynamicsPrepareEventSystem.

    public struct AeroEventComponentData : IComponentData
    {
    }

    public struct AxleEventComponentData : IComponentData
    {
    }

    public struct EngineEventComponentData : IComponentData
    {
    }

    public struct GearBoxEventComponentData : IComponentData
    {
    }
}
