using Drasario.Physics.Dynamics;
using Unity.Entities;
using Unity.Mathematics;
using Xunit;

namespace Drasario.Tests.Physics
{
    public class DynamicsIntegrationTests
    {
        static BlobAssetReference<DynamicsDataBlob> CreateBlob(float mass) =>
            BlobAssetReference<DynamicsDataBlob>.Create(new DynamicsDataBlob(mass, UnityEngine.Vector3.zero, UnityEngine.Vector3.one,
                0f, 0f, 100f, 100f, 1f, 0.5f, 0.1f, 0.01f, 0.5f, 0.5f));

        // The dynamics' fixed step: in the air the whole weight is applied after the simulation
        // and turned into velocity through the inverse mass (v += g * dt).
        [Fact]
        public void InTheAirGravityAddsItsVelocityOnPostSimulate()
        {
            var blob = CreateBlob(1000f);
            var dynamics = new NativeDynamics(Entity.Null);
            dynamics.SetGravity(new float3(0f, -10f, 0f));
            dynamics.IsInTheAir = true;
            dynamics.ForceVelocity(new float3(5f, 0f, 0f));

            dynamics.PostSimulate(0.02f, blob);

            Assert.Equal(5f, dynamics.Velocity.x, 4);
            Assert.Equal(-0.2f, dynamics.Velocity.y, 4);
            Assert.Equal(-200f, dynamics.LastAppliedImpulse.y, 2);
            blob.Dispose();
        }

        // A body switched to "no gravity" keeps its velocity through the step.
        [Fact]
        public void NoGravityFlagLeavesTheVelocityUnchanged()
        {
            var blob = CreateBlob(1000f);
            var dynamics = new NativeDynamics(Entity.Null);
            dynamics.SetGravity(new float3(0f, -10f, 0f));
            dynamics.IsInTheAir = true;
            dynamics.DontApplyGravity = true;
            dynamics.ForceVelocity(new float3(0f, 3f, 0f));

            dynamics.PreSimulate(0.02f, blob);
            dynamics.PostSimulate(0.02f, blob);

            Assert.Equal(3f, dynamics.Velocity.y, 4);
            blob.Dispose();
        }
    }
}
