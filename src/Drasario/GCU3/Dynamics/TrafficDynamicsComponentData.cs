/*
 * ECS component holding one vehicle's traffic control state. Init takes speeds in km/h and passes
 * the body stored in the given DynamicsComponentData to NativeTrafficDynamics.Init, which also
 * sets that body's velocity. This means the dynamics component must be passed by reference and
 * written back by the caller.
 */
using Unity.Physics;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Burst;
using Unity.Collections;
using Drasario.Common;
using Drasario.Physics.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.DOTS;
using Drasario.GCU3.Dynamics;

namespace Drasario
{
    namespace GCU3
    {
        namespace Dynamics
        {
            public struct TrafficDynamicsComponentData : IComponentData
            {
                public NativeTrafficDynamics NativeTrafficDynamics;

                public void Init(
                    ref DynamicsComponentData dynamicsComponentData,
                    TrafficDynamicsData trafficDynamicsData,
                    float targetLongitudinalVelocityInKmph = 0f,
                    float initialLongitudinalVelocityInKmph = 0f)
                {
                    // The body's velocity is overwritten here as a side effect.
                    NativeTrafficDynamics.Init(ref dynamicsComponentData.NativeDynamics, trafficDynamicsData, targetLongitudinalVelocityInKmph, initialLongitudinalVelocityInKmph);
                }
            }
        }
    }
}
