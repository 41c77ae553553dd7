/*
 * Each fixed step, this system runs a parallel job over every entity with an ActivateTag that also
 * carries the listed transform, velocity, dynamics, collision-filter, back-on-track and route
 * components. For each such vehicle, the job passes those components by reference into the native
 * back-on-track execution context's Update, together with the fixed delta time and the current
 * physics world. The system is ordered first in ContextSystemGroup, so its writes land before
 * later systems in that group run. The cached query is its only field; all per-vehicle state lives
 * in the components.
 */
using System.Runtime.CompilerServices;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Jobs.LowLevel.Unsafe;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using Unity.Transforms;
using UnityEngine;

namespace Drasario.GCU3.Dynamics
{
    #region Back On Track context update

    #region System

    [UpdateInGroup(typeof(ContextSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct BackOnTrackExecutionUpdateSystem : ISystem
    {
        /// <summary>
        /// Built once in OnCreate and used both to gate updates and as the job's target.
        /// ActivateTag is read-only and only filters; the other components are opened for writing.
        /// </summary>
        private EntityQuery _vehicleQuery;

        #region ISystem_API
        
        public void OnCreate(ref SystemState systemState)
        {
            _vehicleQuery = systemState.GetEntityQuery(
                    ComponentType.ReadOnly<ActivateTag>(),
                    ComponentType.ReadWrite<LocalToWorld>(),
                    ComponentType.ReadWrite<LocalTransform>(),
                    ComponentType.ReadWrite<PhysicsVelocity>(),
                    ComponentType.ReadWrite<BackOnTrackExecutionContextComponentData>(),
                    ComponentType.ReadWrite<CollisionsRejectionFilterComponentData>(),
                    ComponentType.ReadWrite<CarDynamicsComponentData>(),
                    ComponentType.ReadWrite<VehicleDynamicsComponentData>(),
            ComponentType.ReadWrite<RacingLineRouteStatus>())
                ;
            // OnUpdate is skipped until the query matches at least one entity and both singletons
            // exist, so the GetSingleton calls below cannot fail for a missing singleton.
            systemState.RequireForUpdate(_vehicleQuery);
            systemState.RequireForUpdate<PhysicsWorldSingleton>();
            systemState.RequireForUpdate<FixedDeltaTimeComponentData>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState systemState)
        {
            var physicsWorldSingleton = SystemAPI.GetSingleton<PhysicsWorldSingleton>();
            var fixedDeltaTime = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
            var physicsWorld = physicsWorldSingleton.PhysicsWorld;

            var backOnTrackExecutionUpdateJob = new BackOnTrackExecutionUpdateJob
            {
                DeltaTime = fixedDeltaTime.DeltaTime,
                PhysicsWorld = physicsWorld
            };
            // Chaining on the incoming Dependency makes the job wait for earlier jobs touching
            // these components, and storing the result makes later systems wait for this one.
            systemState.Dependency = backOnTrackExecutionUpdateJob.ScheduleParallel(_vehicleQuery, systemState.Dependency);
        }

        #endregion

        #region Job

        [BurstCompile]
        private partial struct BackOnTrackExecutionUpdateJob : IJobEntity
        {
            /// <summary>
            /// This is the fixed-step delta from FixedDeltaTimeComponentData, not the frame delta.
            /// </summary>
            [ReadOnly]
            internal float DeltaTime;

            /// <summary>
            /// Marked ReadOnly so parallel workers can share the physics world without the job
            /// safety system flagging concurrent writes.
            /// </summary>
            [ReadOnly]
            internal PhysicsWorld PhysicsWorld;

            [BurstCompile]
            public void Execute(
            ref CarDynamicsComponentData carDynamicsComponentData,
            ref VehicleDynamicsComponentData vehicleDynamicsComponentData,
            ref CollisionsRejectionFilterComponentData collisionsRejectionFilterComponentData,
            ref BackOnTrackExecutionContextComponentData backOnTrackExecutionContextComponentData,
            ref LocalToWorld localToWorld,
            ref LocalTransform localTransform,
            ref PhysicsVelocity physicsVelocity,
            ref RacingLineRouteStatus racingLineRouteStatus)
            {
                // Every component is passed by ref so the context can write results straight back
                // onto the entity.
                backOnTrackExecutionContextComponentData
                .NativeBackOnTrackExecutionContext
                .Update(
                    ref carDynamicsComponentData.NativeCarDynamics,
                    ref vehicleDynamicsComponentData.NativeVehicleDynamics,
                    ref collisionsRejectionFilterComponentData,
                    ref localToWorld,
                    ref localTransform,
                    ref physicsVelocity,
                    ref racingLineRouteStatus,
                    DeltaTime,
                    PhysicsWorld);
            }
        }

        #endregion
    }

    #endregion

    #endregion
}
