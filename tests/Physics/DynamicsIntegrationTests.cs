/*
 * Steps NativeDynamics one fixed step at a time against a blob built from a mass, and runs
 * TeleportDynamicsSystem in a bare World while the pause manager pauses and then resumes the game.
 * The two step tests call PreSimulate and PostSimulate directly with a 0.02 s step and -10 gravity
 * on y. The teleport test first creates the end-of-fixed-step command buffer system, then the
 * teleport system. It gives one entity a transform, velocity, dynamics and a teleport target, then
 * updates the system once while paused and once after resuming.
 */
using Drasario.Physics.Dynamics;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Transforms;
using Xunit;

namespace Drasario.Tests.Physics
{
    public class DynamicsIntegrationTests
    {
        /// <summary>
        /// Only the mass varies between calls; every other blob value is fixed for both step tests.
        /// </summary>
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
            // The impulse is the weight over the step: 1000 times -10 times 0.02 gives -200, and
            // dividing by the mass gives the -0.2 above. The 5 on x is untouched because gravity
            // has no x part.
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

            // Both halves of the step run here, so a gravity change in either one would show; the
            // 3 on y stays 3.
            dynamics.PreSimulate(0.02f, blob);
            dynamics.PostSimulate(0.02f, blob);

            Assert.Equal(3f, dynamics.Velocity.y, 4);
            blob.Dispose();
        }

        // The pause menu pauses the game through the pause manager: a teleport request made
        // meanwhile stays on its car and is applied on the first update after resuming.
        [Fact]
        public void TeleportRequestWaitsWhileTheGameIsPaused()
        {
            using var world = new World("teleport");
            world.GetOrCreateSystemManaged<EndFixedStepSimulationEntityCommandBufferSystem>();
            var teleportSystem = world.CreateSystem<TeleportDynamicsSystem>();
            var entityManager = world.EntityManager;
            Entity car = entityManager.CreateEntity();
            entityManager.AddComponent<Drasario.DOTS.ActivateTag>(car);
            entityManager.AddComponentData(car, LocalTransform.FromPositionRotationScale(float3.zero, quaternion.identity, 1f));
            entityManager.AddComponentData(car, new LocalToWorld { Value = float4x4.identity });
            entityManager.AddComponentData(car, new PhysicsVelocity());
            entityManager.AddComponentData(car, new DynamicsComponentData { NativeDynamics = new NativeDynamics(car) });
            entityManager.AddComponentData(car, new TeleportDynamicsComponentData { TargetPosition = new float3(10f, 0f, 0f), TargetRotation = quaternion.identity });

            TrueSingleton<Drasario.Common.PauseManager>.Instance.PauseGame();
            teleportSystem.Update(world.Unmanaged);
            // While the game is paused the update leaves the car at 0 rather than 10. The update
            // after resuming still moves it, so the request is kept through the pause.
            Assert.Equal(0f, entityManager.GetComponentData<LocalTransform>(car).Position.x);

            TrueSingleton<Drasario.Common.PauseManager>.Instance.ResumeGame();
            teleportSystem.Update(world.Unmanaged);
            Assert.Equal(10f, entityManager.GetComponentData<LocalTransform>(car).Position.x);
        }
    }
}
