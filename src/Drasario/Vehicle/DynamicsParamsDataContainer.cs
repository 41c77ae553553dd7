/*
 * Gives the dynamics values for any fractional level. Each Compute method asks the base container
 * for the two entries around the level and a blend ratio, then lerps one field between them.
 * OnPreRemove releases every entry through the container's Dispose.
 */
using System;
using Drasario.Serialization;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Vehicle
{
    [Serializable]
    public class DynamicsParamsDataContainer : ParamsDataContainer<DynamicsParamsData>
    {
        //=============================================
        
        public void OnPreRemove()
        {
            Dispose();
        }
        
        public float ComputeMass(float level)
        {
            ComputeIndexAndRatio(level, out int previousIndex, out int nextIndex, out float ratio);
            
            // Example: entries at levels 1 and 3 with masses 1000 and 1400 give ratio 0.5 and mass
            // 1200 at level 2. Below the first level or above the last, both indices point to the
            // same end entry, the ratio is 0, and that entry's mass is returned unchanged.
            return math.lerp(GeParamsData(previousIndex).Mass, 
                             GeParamsData(nextIndex).Mass, ratio);
        }
        
        internal Vector3 ComputeInertiaTensorSize(float level)
        {
            ComputeIndexAndRatio(level, out int previousIndex, out int nextIndex, out float ratio);
            
            // The Vector3 values pass to math.lerp as float3, and the float3 result converts back
            // to Vector3.
            return math.lerp(GeParamsData(previousIndex).InertiaTensorSize, 
                             GeParamsData(nextIndex).InertiaTensorSize, ratio);
        }
        
        internal float ComputeMaxVelocityInKmph(float level)
        {
            ComputeIndexAndRatio(level, out int previousIndex, out int nextIndex, out float ratio);
            
            return math.lerp(GeParamsData(previousIndex).MaxVelocityInKmph, 
                             GeParamsData(nextIndex).MaxVelocityInKmph, ratio);
        }
    }
}
