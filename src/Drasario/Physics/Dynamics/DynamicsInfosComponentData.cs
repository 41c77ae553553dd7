/*
 * Component that holds NativeDynamicsInfos, initialized from an entity's NativeDynamics.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Drasario.Physics.Dynamics 
{
    public struct DynamicsInfosComponentData : IComponentData
    {
        public NativeDynamicsInfos NativeDynamicsInfos;

        public void Init(in NativeDynamics nativeDynamics)
        {
            NativeDynamicsInfos.Init(nativeDynamics);
        }
    }
}
