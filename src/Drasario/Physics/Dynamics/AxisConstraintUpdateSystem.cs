/*
 * Clamps the motion of active dynamic bodies that carry axis locks, after the physics step.
 * OnCreate builds a query and caches component type handles. OnUpdate refreshes those handles and
 * schedules a parallel chunk job over the query. For each entity whose native dynamics allows it,
 * the job zeroes locked linear velocity components in world space. It zeroes locked angular
 * components after rotating angular velocity from inertia space into world space, then restores
 * locked position coordinates and Euler angles from the native dynamics' stored position and
 * rotation.
 */
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using Unity.Transforms;

namespace Drasario.Physics.Dynamics
{
    [UpdateInGroup(typeof(AfterPhysicsSystemGroup))]
    public partial struct AxisConstraintUpdateSystem : ISystem
    {
        /// <summary>
        /// Matches entities with dynamics data, axis-constraint data, the activate tag, velocity
        /// and transform. PhysicsMass is not part of it, so bodies without mass still match.
        /// </summary>
        private EntityQuery _axisConstraintQuery;
        private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeHandleRO;
        private ComponentTypeHandle<AxisConstraintDynamicsComponentData> _axisConstraintDynamicsComponentDataTypeHandleRO;
        private ComponentTypeHandle<PhysicsVelocity> _physicsVelocityComponentDataTypeHandleRW;
        private ComponentTypeHandle<LocalTransform> _localTransformComponentDataTypeHandleRW;
        /// <summary>
        /// Stays out of the query; the job checks per chunk whether the component is present.
        /// </summary>
        private ComponentTypeHandle<PhysicsMass> _physicsMassComponentDataTypeHandleRO;
        
        public void OnCreate(ref SystemState systemState)
        {
            // Velocity and transform are read-write because the job writes both back. The other
            // components are only read, and ActivateTag limits processing to tagged entities.
            _axisConstraintQuery = systemState.GetEntityQuery(
                ComponentType.ReadOnly<DynamicsComponentData>(),
                ComponentType.ReadOnly<AxisConstraintDynamicsComponentData>(),
                ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>(),
                ComponentType.ReadWrite<PhysicsVelocity>(),
                ComponentType.ReadWrite<LocalTransform>());
            // Passing true requests read-only access, matching the [ReadOnly] fields in the job.
            _axisConstraintDynamicsComponentDataTypeHandleRO = systemState.GetComponentTypeHandle<AxisConstraintDynamicsComponentData>(true);
            _dynamicsComponentDataTypeHandleRO = systemState.GetComponentTypeHandle<DynamicsComponentData>(true);
            _physicsVelocityComponentDataTypeHandleRW = systemState.GetComponentTypeHandle<PhysicsVelocity>();
            _localTransformComponentDataTypeHandleRW = systemState.GetComponentTypeHandle<LocalTransform>();
            _physicsMassComponentDataTypeHandleRO = systemState.GetComponentTypeHandle<PhysicsMass>(true);
            
            // OnUpdate is skipped entirely while no entity matches the query.
            systemState.RequireForUpdate(_axisConstraintQuery);
        }

        public void OnUpdate(ref SystemState systemState)
        {
            // Cached handles must be refreshed every update before scheduling; otherwise they can
            // be stale after structural changes and the safety system rejects them.
            _axisConstraintDynamicsComponentDataTypeHandleRO.Update(ref systemState);
            _dynamicsComponentDataTypeHandleRO.Update(ref systemState);
            _physicsVelocityComponentDataTypeHandleRW.Update(ref systemState);
            _localTransformComponentDataTypeHandleRW.Update(ref systemState);
            _physicsMassComponentDataTypeHandleRO.Update(ref systemState);

            AxisConstraintUpdateJob axisConstraintUpdateJob = new AxisConstraintUpdateJob(
                _axisConstraintDynamicsComponentDataTypeHandleRO,
                _dynamicsComponentDataTypeHandleRO,
                _physicsVelocityComponentDataTypeHandleRW,
                _localTransformComponentDataTypeHandleRW,
                _physicsMassComponentDataTypeHandleRO);
            // Chaining on Dependency makes the job wait for earlier writers of these components,
            // and chunks are then processed in parallel.
            systemState.Dependency = axisConstraintUpdateJob.ScheduleParallel(_axisConstraintQuery, systemState.Dependency);
        }

        /// <summary>
        /// Handles one chunk at a time, editing velocity and transform copies per entity and
        /// storing them back at the end.
        /// </summary>
        private struct AxisConstraintUpdateJob : IJobChunk
        {
            /// <summary>
            /// Read-only handles let parallel chunk jobs read these components concurrently; the
            /// two writable handles carry no attribute.
            /// </summary>
            [ReadOnly] private ComponentTypeHandle<AxisConstraintDynamicsComponentData> _axisConstraintDynamicsComponentDataTypeHandleRO;
            [ReadOnly] private ComponentTypeHandle<DynamicsComponentData> _dynamicsComponentDataTypeHandleRO;
            private ComponentTypeHandle<PhysicsVelocity> _physicsVelocityComponentDataTypeHandleRW;
            private ComponentTypeHandle<LocalTransform> _localTransformComponentDataTypeHandleRW;
            [ReadOnly] private ComponentTypeHandle<PhysicsMass> _physicsMassComponentDataTypeHandleRO;
            
            public AxisConstraintUpdateJob(
                ComponentTypeHandle<AxisConstraintDynamicsComponentData> axisConstraintDynamicsComponentDataTypeHandleRO,
                ComponentTypeHandle<DynamicsComponentData> dynamicsComponentDataTypeHandleRO,
                ComponentTypeHandle<PhysicsVelocity> physicsVelocityComponentDataTypeHandleRW,
                ComponentTypeHandle<LocalTransform> localTransformComponentDataTypeHandleRW,
                ComponentTypeHandle<PhysicsMass> physicsMassComponentDataTypeHandleRO)
            {
                _axisConstraintDynamicsComponentDataTypeHandleRO = axisConstraintDynamicsComponentDataTypeHandleRO;
                _dynamicsComponentDataTypeHandleRO = dynamicsComponentDataTypeHandleRO;
                _physicsVelocityComponentDataTypeHandleRW = physicsVelocityComponentDataTypeHandleRW;
                _localTransformComponentDataTypeHandleRW = localTransformComponentDataTypeHandleRW;
                _physicsMassComponentDataTypeHandleRO = physicsMassComponentDataTypeHandleRO;
            }
            
            // ReSharper disable once UnusedParameter.Local
            public void Execute(in ArchetypeChunk chunk, int unfilteredChunkIndex, bool useEnabledMask, in v128 chunkEnabledMask)
            {
                var axisConstraintDynamicsComponentDataArray = chunk.GetNativeArray(ref _axisConstraintDynamicsComponentDataTypeHandleRO);
                var dynamicsComponentDataArray = chunk.GetNativeArray(ref _dynamicsComponentDataTypeHandleRO);
                var physicsVelocityComponentDataArray = chunk.GetNativeArray(ref _physicsVelocityComponentDataTypeHandleRW);
                var localTransformComponentDataArray = chunk.GetNativeArray(ref _localTransformComponentDataTypeHandleRW);
                // When the chunk lacks PhysicsMass the array stays default and is never indexed,
                // because hasPhysicsMass also guards the lookup below.
                bool hasPhysicsMass = chunk.Has(ref _physicsMassComponentDataTypeHandleRO);
                var physicsMassComponentDataArray = hasPhysicsMass ? chunk.GetNativeArray(ref _physicsMassComponentDataTypeHandleRO) : default;
                // Walks only enabled entities when useEnabledMask is set, otherwise every index
                // from 0 to chunk.Count - 1.
                var chunkEntityEnumerator = new ChunkEntityEnumerator(useEnabledMask, chunkEnabledMask, chunk.Count);
                while (chunkEntityEnumerator.NextEntityIndex(out var j))
                {
                    var dynamicsComponentData = dynamicsComponentDataArray[j];
                    // Entities that fail this check are left untouched, and nothing is written
                    // back for them.
                    if (dynamicsComponentData.NativeDynamics.CanApplyDynamicsToRigidBody() == false)
                        continue;
                    
                    // These are struct copies, so edits only take effect through the stores at the
                    // end of the loop.
                    var physicsVelocity = physicsVelocityComponentDataArray[j];
                    var localTransform = localTransformComponentDataArray[j];
                    var axisConstraintDynamicsComponentData = axisConstraintDynamicsComponentDataArray[j];
                    
                    // velocity
                    float3 linear = physicsVelocity.Linear;
                    // Linear velocity is in world space, so locks zero world axes directly: (3,
                    // -2, 5) with LockY becomes (3, 0, 5).
                    if (axisConstraintDynamicsComponentData.PositionConstraint.LockX)
                        linear.x = 0;
                    if (axisConstraintDynamicsComponentData.PositionConstraint.LockY)
                        linear.y = 0;
                    if (axisConstraintDynamicsComponentData.PositionConstraint.LockZ)
                        linear.z = 0;
                    physicsVelocity.Linear = linear;
                    
                    // Body rotation times the inertia orientation maps inertia space to world
                    // space. Without PhysicsMass the inertia orientation is treated as identity.
                    quaternion inertiaToWorld = hasPhysicsMass
                        ? math.mul(localTransform.Rotation, physicsMassComponentDataArray[j].InertiaOrientation)
                        : localTransform.Rotation;
                    // Angular velocity is stored in inertia space, so it is rotated into world
                    // space first so that the locks act on world X, Y and Z.
                    float3 angular = math.rotate(inertiaToWorld, physicsVelocity.Angular);
                    if (axisConstraintDynamicsComponentData.RotationConstraint.LockX)
                        angular.x = 0;
                    if (axisConstraintDynamicsComponentData.RotationConstraint.LockY)
                        angular.y = 0;
                    if (axisConstraintDynamicsComponentData.RotationConstraint.LockZ)
                        angular.z = 0;
                    // Rotating back by the inverse returns the clamped vector to the inertia space
                    // that PhysicsVelocity expects.
                    physicsVelocity.Angular = math.rotate(math.inverse(inertiaToWorld), angular);
                    
                    // position & rotation
                    float3 position = localTransform.Position;
                    if (axisConstraintDynamicsComponentData.PositionConstraint.LockX)
                        position.x = dynamicsComponentData.NativeDynamics.Position.x;
                    if (axisConstraintDynamicsComponentData.PositionConstraint.LockY)
                        position.y = dynamicsComponentData.NativeDynamics.Position.y;
                    if (axisConstraintDynamicsComponentData.PositionConstraint.LockZ)
                        position.z = dynamicsComponentData.NativeDynamics.Position.z;
                    localTransform.Position = position;
                    
                    // Rotation is rebuilt through Euler angles even when no rotation axis is
                    // locked, so every processed body makes this round trip.
                    float3 eulerAngles = Math.ToEulerAngles(localTransform.Rotation);
                    float3 naviteEulerAngles = Math.ToEulerAngles(dynamicsComponentData.NativeDynamics.Rotation);
                    if (axisConstraintDynamicsComponentData.RotationConstraint.LockX)
                        eulerAngles.x = naviteEulerAngles.x;
                    if (axisConstraintDynamicsComponentData.RotationConstraint.LockY)
                        eulerAngles.y = naviteEulerAngles.y;
                    if (axisConstraintDynamicsComponentData.RotationConstraint.LockZ)
                        eulerAngles.z = naviteEulerAngles.z;
                    // quaternion.Euler takes radians and applies its default ZXY order.
                    localTransform.Rotation = quaternion.Euler(eulerAngles);
                    
                    // GetNativeArray gives views into chunk memory, so these stores update the
                    // components themselves.
                    localTransformComponentDataArray[j] = localTransform;
                    physicsVelocityComponentDataArray[j] = physicsVelocity;
                }
            }
        }
    }
}
