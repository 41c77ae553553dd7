/*
 * ECS component attaching one NativeInputControllers value, inputControllerData, to an entity.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct CurrentInputControllerComponentData : IComponentData
    {
        public NativeInputControllers inputControllerData;
    }
}
