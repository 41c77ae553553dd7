/*
 * Wraps a NativeExtraFrictionAIContext as an ECS component, built from ExtraFrictionAIContextData
 * when constructed.
 */
using Unity.Entities;

namespace Drasario.GCU3.Dynamics
{
    public struct ExtraFrictionAIContextComponentData : IComponentData
    {
        public NativeExtraFrictionAIContext NativeExtraFrictionAIContext;

        public ExtraFrictionAIContextComponentData(ExtraFrictionAIContextData extraFrictionAIContextData)
        {
            NativeExtraFrictionAIContext = new(extraFrictionAIContextData);
        }
    }
}
