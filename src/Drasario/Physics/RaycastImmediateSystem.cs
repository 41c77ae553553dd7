/*
 * Performs single raycasts synchronously against the current physics world on request; its
 * OnUpdate does nothing. RayCastImmediately fills a Burst job with the PhysicsWorldSingleton's
 * world and the ray, and runs it on the calling thread with Run. It then reads the hit from a
 * one-slot persistent array that is created in OnCreate and disposed in OnDestroy.
 */
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Physics;
using Unity.Physics.Systems;
using UnityEngine.Scripting;

namespace Drasario.Physics {
    [UpdateInGroup(typeof(RaycastSystemGroup))]
    public partial class RaycastImmediateSystem : SystemBase {
        [BurstCompile]
        public struct RaycastJob : IJob {
            [ReadOnly]
            public PhysicsWorld PhysicsWorldRO;

            [ReadOnly]
            public RaycastInput RaycastInputRO;

            [WriteOnly]
            public NativeArray<RaycastHit> RaycastOutput;

            /// <summary>
            /// A miss writes a default hit, so the shared slot never keeps an earlier call's
            /// result.
            /// </summary>
            public void Execute() {
                if (PhysicsWorldRO.CastRay(RaycastInputRO, out var raycastHit))
                    RaycastOutput[0] = raycastHit;
                else
                    RaycastOutput[0] = default(RaycastHit);
            }
        }

        private NativeArray<RaycastHit> _raycastHitOutput;

        [Preserve]
        public RaycastImmediateSystem() { }

        [Preserve]
        protected override void OnUpdate() { }

        [Preserve]
        protected override void OnCreate() {
            base.OnCreate();
            _raycastHitOutput = new NativeArray<RaycastHit>(1, Allocator.Persistent);
        }

        [Preserve]
        protected override void OnDestroy() {
            base.OnDestroy();
            if (_raycastHitOutput.IsCreated)
                _raycastHitOutput.Dispose();
        }

        [BurstCompile]
        public bool RayCastImmediately(RaycastInput raycastInput, out RaycastHit raycastHit) {
            // Without a physics world singleton the ray is not cast and the call reports a miss.
            if (!SystemAPI.TryGetSingleton<PhysicsWorldSingleton>(out var physicsWorld)) {
                raycastHit = default;
                return false;
            }

            var raycastJob = new RaycastJob {
                PhysicsWorldRO = physicsWorld.PhysicsWorld,
                RaycastInputRO = raycastInput,
                RaycastOutput = _raycastHitOutput
            };

            raycastJob.Run();
            raycastHit = _raycastHitOutput[0];

            // Success is judged by the hit entity, because a miss leaves Entity.Null in the
            // default hit.
            return raycastHit.Entity != Entity.Null;
        }
    }
}
