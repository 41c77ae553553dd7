/*
 * ECS component wrapping a NativeBackOnTrackExecutionContext. Init forwards managed context data
 * to that struct's own Init, so call it on the value before it is added to an entity.
 */
using Unity.Entities;

namespace Drasario.GCU3.Dynamics
{
    public struct BackOnTrackExecutionContextComponentData : IComponentData
    {
        public NativeBackOnTrackExecutionContext NativeBackOnTrackExecutionContext;

        public void Init(BackOnTrackExecutionContextData backOnTrackExecutionContextData)
        {
            NativeBackOnTrackExecutionContext.Init(backOnTrackExecutionContextData);
        }
    }
}
