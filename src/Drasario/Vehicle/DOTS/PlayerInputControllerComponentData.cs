/*
 * ECS component attaching one NativeInputControllers value, inputControllerData, to an entity.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct PlayerInputControllerComponentData : IComponentData
    {
        public NativeInputControllers inputControllerData;
    }
}
