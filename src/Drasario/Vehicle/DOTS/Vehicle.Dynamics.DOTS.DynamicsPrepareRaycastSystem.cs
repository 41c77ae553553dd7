/*
 * Sets up, once per update, a vertical suspension raycast for every active wheel entity, so that
 * later systems in the raycast group can cast it. The system reads a singleton of distances and a
 * collision filter, refreshes two read-only component lookups, and schedules a parallel job over
 * the wheel query. For each wheel, the job finds its owning dynamics entity, reads that wheel's
 * position, and writes a fresh ray running from above the wheel to below it. Wheels whose vehicle
 * is in Record control mode keep their raycast data untouched.
 */
using Drasario.Physics.Dynamics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Drasario.Vehicle.DOTS
{
    [UpdateInGroup(typeof(RaycastSystemGroup))]
    [BurstCompile]
    public partial struct DynamicsPrepareRaycastSystem : ISystem
    {
        /// <summary>
        /// Matches wheels that carry raycast data and the activate tag; only the raycast component
        /// is written.
        /// </summary>
        private EntityQuery _prepareWheelRaycastQuery;

        /// <summary>
        /// Cached in OnCreate and refreshed in every OnUpdate before the job uses them.
        /// </summary>
        private ComponentLookup<VehicleDynamicsComponentData> _vehicleDynamicsComponentDataFromEntityTypeRO;
        private ComponentLookup<CarDynamicsComponentData> _carDynamicsComponentDataFromEntityTypeRO;

        public void OnCreate(ref SystemState state)
        {
            _prepareWheelRaycastQuery = state.GetEntityQuery(new EntityQueryDesc[1]
            {
                new()
                {
                    All = new[]
                    {
                        ComponentType.ReadWrite<Drasario.Physics.DOTS.RaycastComponentData>(),
                        ComponentType.ReadOnly<WheelComponentData>(),
                        ComponentType.ReadOnly<Drasario.DOTS.ActivateTag>()
                    }
                }
            });
            _vehicleDynamicsComponentDataFromEntityTypeRO = state.GetComponentLookup<VehicleDynamicsComponentData>(true);
            _carDynamicsComponentDataFromEntityTypeRO = state.GetComponentLookup<CarDynamicsComponentData>(true);
            // The system is skipped when no wheel matches or the settings singleton is missing, so
            // GetSingleton below always finds one.
            state.RequireForUpdate(_prepareWheelRaycastQuery);
            state.RequireForUpdate<VehicleDynamicsRaycastComponentData>();
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            VehicleDynamicsRaycastComponentData dynamicsRaycastComponentData = SystemAPI.GetSingleton<VehicleDynamicsRaycastComponentData>();
            // Without this per-frame refresh, the cached lookups would be stale and the job safety
            // system would reject them.
            _vehicleDynamicsComponentDataFromEntityTypeRO.Update(ref state);
            _carDynamicsComponentDataFromEntityTypeRO.Update(ref state);

            PrepareWheelRaycastJob job = new()
            {
                VehicleDynamicsComponentDataFromEntityTypeRO = _vehicleDynamicsComponentDataFromEntityTypeRO,
                CarDynamicsComponentDataFromEntityTypeRO = _carDynamicsComponentDataFromEntityTypeRO,
                UpperRaycastDistance = dynamicsRaycastComponentData.UpperRaycastDistance,
                LowerRaycastDistance = dynamicsRaycastComponentData.LowerRaycastDistance,
                CollisionFilter = dynamicsRaycastComponentData.RaycastCollisionFilter
            };

            // The lookups are read-only, so parallel chunks only write each entity's own raycast
            // component.
            state.Dependency = job.ScheduleParallel(_prepareWheelRaycastQuery, state.Dependency);
        }

        [BurstCompile]
        private partial struct PrepareWheelRaycastJob : IJobEntity
        {
            [ReadOnly] public ComponentLookup<VehicleDynamicsComponentData> VehicleDynamicsComponentDataFromEntityTypeRO;
            [ReadOnly] public ComponentLookup<CarDynamicsComponentData> CarDynamicsComponentDataFromEntityTypeRO;
            [ReadOnly] public float UpperRaycastDistance;
            [ReadOnly] public float LowerRaycastDistance;
            [ReadOnly] public CollisionFilter CollisionFilter;

            [BurstCompile]
            public void Execute(ref Drasario.Physics.DOTS.RaycastComponentData raycastComponentData,
                in WheelComponentData wheelComponentData)
            {
                // Both lookups are indexed by the same dynamics entity, which must carry both
                // components.
                CarDynamicsComponentData vehicleDynamicsComponentData =
                    CarDynamicsComponentDataFromEntityTypeRO[wheelComponentData.DynamicsEntity];
                VehicleDynamicsComponentData dynamicsComponentData =
                    VehicleDynamicsComponentDataFromEntityTypeRO[wheelComponentData.DynamicsEntity];

                // In Record mode no new ray is prepared, so the component keeps whatever it held
                // before.
                if (dynamicsComponentData.NativeVehicleDynamics.ControlMode != ControlMode.Record)
                {
                    NativeWheel wheel = vehicleDynamicsComponentData.GetWheel(wheelComponentData.WheelIdentifier);
                    float3 position = wheel.Position;
                    // With the wheel at y = 1, an upper distance of 0.5 and a lower distance of 1,
                    // the ray runs from y = 1.5 down to y = 0 along world up.
                    float3 upEnd = position + math.up() * UpperRaycastDistance;
                    float3 downEnd = position - math.up() * LowerRaycastDistance;

                    // Replaces the component with a default instance, so no earlier values survive
                    // into the new ray.
                    raycastComponentData = new Drasario.Physics.DOTS.RaycastComponentData();
                    raycastComponentData.PrepareRaycast(new RaycastInput
                    {
                        Start = upEnd,
                        End = downEnd,
                        Filter = CollisionFilter
                    });
                }
            }
        }
    }
}
