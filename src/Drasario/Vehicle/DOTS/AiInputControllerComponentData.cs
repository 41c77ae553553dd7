/*
 * ECS component that attaches a single NativeInputControllers value to an entity.
 */
using Unity.Entities;

namespace Drasario.Vehicle.DOTS
{
    public struct AiInputControllerComponentData : IComponentData
    {
        public NativeInputControllers nativeInputControllers;
    }
}
