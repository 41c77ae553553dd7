/*
 * A system runs in the dynamics update group and advances vehicle dynamics once per update. It
 * first schedules a job that copies each active vehicle's wall impact value into its native
 * dynamics. It then chains a parallel job that runs the car dynamics step for every active
 * vehicle. That step uses the physics world, the fixed delta time, the racing line, raycast and
 * material lookups, a default material blob built once at creation, and the debug draw segment
 * writer. Both jobs are chained through state.Dependency, so the dynamics step reads the wall
 * impact ratio written just before it.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Drasario.Physics;
using Drasario.Physics.Dynamics;
using Drasario.RacingLine.DOTS;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Extensions;

namespace Drasario.Vehicle.DOTS {

[UpdateInGroup(typeof(DynamicsUpdateSystemGroup))]
[BurstCompile]
public partial struct DynamicsUpdateSystem : ISystem {
    /// <summary>
    /// This handle is resolved once at creation, and OnUpdate uses it to reach the debug draw
    /// system's parallel segment writer.
    /// </summary>
    private SystemHandle _debugDrawSystemHandle;

    private EntityQuery _vehicleWallImpactQuery;
    private EntityQuery _vehicleQuery;

    private ComponentLookup<RacingLineContainer> _racingLineContainerFromEntityRO;
    private ComponentLookup<RacingLineRegistration> _racingLineRegistrationFromEntityRO;
    private ComponentLookup<RaycastComponentData> _raycastComponentDataFromEntityRO;
    private ComponentLookup<PhysicsMaterialExtraInfosComponentData> _physicsMaterialExtraInfosComponentDataFromEntityRO;

    private PhysicsMaterialExtraInfosBlob _defaultMaterialExtraInfosBlob;

    public void OnCreate(ref SystemState state) {
        _debugDrawSystemHandle = state.WorldUnmanaged.GetExistingUnmanagedSystem<DebugDrawSystem>();

        // The dynamics component is ReadWrite because the wall impact job writes WallImpactRatio
        // into it.
        _vehicleWallImpactQuery = state.GetEntityQuery(new EntityQueryDesc {
            All = new ComponentType[] { ComponentType.ReadWrite<VehicleDynamicsComponentData>(), ComponentType.ReadOnly<WallImpactComponentData>(), ComponentType.ReadOnly<ActivateTag>() }
        });
        // Entities must also have ActivateTag and a CollisionEventArgs buffer, so inactive
        // vehicles and vehicles without collision data are skipped.
        _vehicleQuery = state.GetEntityQuery(new EntityQueryDesc {
            All = new ComponentType[] { ComponentType.ReadWrite<CarDynamicsComponentData>(), ComponentType.ReadWrite<VehicleDynamicsComponentData>(), ComponentType.ReadOnly<CollisionEventArgs>(), ComponentType.ReadOnly<ActivateTag>() }
        });

        // The lookups are created read-only here, but they must be refreshed in OnUpdate before
        // each scheduling.
        _racingLineContainerFromEntityRO = state.GetComponentLookup<RacingLineContainer>(true);
        _racingLineRegistrationFromEntityRO = state.GetComponentLookup<RacingLineRegistration>(true);
        _raycastComponentDataFromEntityRO = state.GetComponentLookup<RaycastComponentData>(true);
        _physicsMaterialExtraInfosComponentDataFromEntityRO = state.GetComponentLookup<PhysicsMaterialExtraInfosComponentData>(true);

        // The blob is converted once, and the same value is passed to every dynamics job rather
        // than rebuilt each frame.
        _defaultMaterialExtraInfosBlob = PhysicsMaterialExtraInfosSingleton.Instance.GetDefaultPhysicsMaterialExtraInfosBlob();

        // OnUpdate is skipped while no entity matches the vehicle query or either singleton is
        // absent, so the GetSingleton calls below always find their data.
        state.RequireForUpdate(_vehicleQuery);
        state.RequireForUpdate<PhysicsWorldSingleton>();
        state.RequireForUpdate<FixedDeltaTimeComponentData>();
    }

    [BurstCompile]
    public void OnUpdate(ref SystemState state) {
        PhysicsWorldSingleton physicsWorldSingleton = SystemAPI.GetSingleton<PhysicsWorldSingleton>();
        PhysicsWorld physicsWorld = physicsWorldSingleton.PhysicsWorld;

        FixedDeltaTimeComponentData fixedDeltaTimeComponentData = SystemAPI.GetSingleton<FixedDeltaTimeComponentData>();
        float deltaTime = fixedDeltaTimeComponentData.DeltaTime;

        // Each lookup is refreshed every frame so it matches the current world state; a stale
        // lookup fails the job safety checks.
        _racingLineContainerFromEntityRO.Update(ref state);
        _racingLineRegistrationFromEntityRO.Update(ref state);
        _raycastComponentDataFromEntityRO.Update(ref state);
        _physicsMaterialExtraInfosComponentDataFromEntityRO.Update(ref state);
        
        // The wall impact job runs first, and the returned handle becomes the input dependency of
        // the dynamics job, which also writes VehicleDynamicsComponentData.
        state.Dependency = new DynamicsUpdateWallImpactRatioJob().ScheduleParallel(_vehicleWallImpactQuery, state.Dependency);

        DynamicsUpdateJob dynamicsUpdateJob = new DynamicsUpdateJob {
            DebugDrawSegmentsParallelWriter = state.WorldUnmanaged.GetUnsafeSystemRef<DebugDrawSystem>(_debugDrawSystemHandle).SegmentsParallelWriter,
            RacingLineContainerFromEntityRO = _racingLineContainerFromEntityRO,
            RacingLineRegistrationFromEntityRO = _racingLineRegistrationFromEntityRO,
            RaycastComponentDataFromEntityRO = _raycastComponentDataFromEntityRO,
            PhysicsMaterialExtraInfosComponentDataFromEntityRO = _physicsMaterialExtraInfosComponentDataFromEntityRO,

            DefaultMaterialExtraInfosBlob = _defaultMaterialExtraInfosBlob,
            DeltaTime = deltaTime,
            PhysicsWorld = physicsWorld
        };
        // This job is scheduled after the wall impact job and runs in parallel across the chunks
        // matched by the vehicle query.
        state.Dependency = dynamicsUpdateJob.ScheduleParallel(_vehicleQuery, state.Dependency);
    }

    [BurstCompile]
    private partial struct DynamicsUpdateWallImpactRatioJob : IJobEntity {
        [BurstCompile]
        public void Execute(ref VehicleDynamicsComponentData dynamicsComponentData, in WallImpactComponentData wallImpactComponentData) {
            // The value is copied unchanged, with no scaling or clamping.
            dynamicsComponentData.NativeVehicleDynamics.WallImpactRatio = wallImpactComponentData.Value;
        }
    }

    [BurstCompile]
    private partial struct DynamicsUpdateJob : IJobEntity {
        /// <summary>
        /// The parallel writer lets jobs running on several worker threads append debug segments at
        /// the same time.
        /// </summary>
        public NativeList<DebugDrawSystem.Segment>.ParallelWriter DebugDrawSegmentsParallelWriter;
        [ReadOnly] public ComponentLookup<RacingLineContainer> RacingLineContainerFromEntityRO;
        [ReadOnly] public ComponentLookup<RacingLineRegistration> RacingLineRegistrationFromEntityRO;
        [ReadOnly] public ComponentLookup<RaycastComponentData> RaycastComponentDataFromEntityRO;
        [ReadOnly] public ComponentLookup<PhysicsMaterialExtraInfosComponentData> PhysicsMaterialExtraInfosComponentDataFromEntityRO;
        /// <summary>
        /// This blob is shared read-only by every thread that runs this job.
        /// </summary>
        [ReadOnly] public PhysicsMaterialExtraInfosBlob DefaultMaterialExtraInfosBlob;
        [ReadOnly] public float DeltaTime;
        [ReadOnly] public PhysicsWorld PhysicsWorld;
        
        [BurstCompile]
        public void Execute(ref CarDynamicsComponentData carDynamicsComponentData, ref VehicleDynamicsComponentData dynamicsComponentData, in DynamicBuffer<CollisionEventArgs> collisionEventArgsBuffer, CurrentInputControllerComponentDataAspect currentInputControllerComponentDataAspect) {
            // All per-vehicle work is delegated to this call, which receives the debug writer by
            // ref so it can append segments.
            DynamicsUpdateJobRequests.UpdateCarDynamics(
                ref carDynamicsComponentData, 
                ref dynamicsComponentData, 
                DeltaTime,
                PhysicsWorld, 
                RacingLineContainerFromEntityRO, 
                RacingLineRegistrationFromEntityRO,
                DefaultMaterialExtraInfosBlob,
                RaycastComponentDataFromEntityRO,
                PhysicsMaterialExtraInfosComponentDataFromEntityRO,
                currentInputControllerComponentDataAspect, 
                ref DebugDrawSegmentsParallelWriter, 
                collisionEventArgsBuffer
            );
        }
    }
}
}
