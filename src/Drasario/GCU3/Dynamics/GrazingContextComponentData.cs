/*
 * ECS component that holds a vehicle's grazing state, built from the managed GrazingContextData
 * with its activation and deactivation times and every tracking field cleared.
 */
using Unity.Mathematics;
using UnityEngine;
using Unity.Entities;
using Drasario.Vehicle.DOTS;
using Drasario.GCU3.Dynamics;

namespace Drasario.GCU3.Dynamics
{
    public struct GrazingContextComponentData : Unity.Entities.IComponentData
    {
        public NativeGrazingContext NativeGrazingContext;

        public GrazingContextComponentData(GrazingContextData grazingContextData)
        {
            NativeGrazingContext = new NativeGrazingContext(in grazingContextData);
        }
    }
}
