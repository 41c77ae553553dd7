/*
 * Each Simulate step points the stored gravity vector along either the negated ground normal or
 * world down, keeping its length. It then adds an impulse of deltaTime times GravityScale times
 * the weight returned by ComputeWeight.
 */
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics {
    public struct NativeGravityApplierDynamics
    {
        public bool IsGroundGravity;
        public float GravityScale;

        public void Init(GravityApplierDynamicsData nativeGravityApplierDynamicsData)
        {
            ApplyData(nativeGravityApplierDynamicsData);
        }

        public void ApplyData(GravityApplierDynamicsData nativeGravityApplierDynamicsData)
        {
            IsGroundGravity = nativeGravityApplierDynamicsData.IsGroundGravity;
            GravityScale = nativeGravityApplierDynamicsData.GravityScale;
        }

        public void Simulate(ref NativeDynamics nativeDynamics, in BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference, float deltaTime)
        {
            // With ground gravity on a slope, gravity pulls into the slope rather than straight
            // down. On flat ground with an up normal, both choices give the same direction.
            float3 direction = IsGroundGravity ? -nativeDynamics.Ground.Normal : -math.up();
            nativeDynamics.SetGravity(math.length(nativeDynamics.Gravity) * direction);
            // GravityScale multiplies only the impulse added here. The gravity vector set above
            // keeps its original magnitude.
            nativeDynamics.AddImpulse(deltaTime * GravityScale * nativeDynamics.ComputeWeight(dynamicsDataBlobReference));
        }
    }
}
