using Unity.Entities;

namespace Drasario.Racing.DynamicsContext
{
    /// <summary>
    /// The surface a vehicle's physics entity currently drives on and its friction coefficient.
    /// </summary>
    public struct VehicleSurfacePropertiesState : IComponentData
    {
        public int currentSurfaceId;
        public float frictionCoefficient;
    }
}
