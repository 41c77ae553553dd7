using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.Serialization;
using UnityEngine;
using Drasario.Vehicle.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.Ai.DOTS
{
    /// <summary>
    /// Settings read by UpdateGripCoefficientJob through the grip safety blob; both fields feed the
    /// coefficient computed each update.
    /// </summary>
    public struct GripSafetyData
    {
        /// <summary>
        /// Must be non-zero: the job divides the slipping coef by it, and a value of 0 gives
        /// infinity or NaN before the clamp.
        /// </summary>
        [Tooltip("Used to compute the lateral slipping coef. Divides the average lateral slipping coef.")]
        [DtdSerializeField] public float lateralSlippingRatio;
        /// <summary>
        /// Used as the lerp weight t: 0 freezes the coefficient, 1 replaces it each update, 0.2
        /// moves it a fifth of the way.
        /// </summary>
        [Tooltip("The coefficient applied to the grip safety ratio to lerp between the former value and the new one.")]
        [DtdSerializeField] public float smoothingLerpCoefficient;
        
        /// <summary>
        /// Constructor to directly define a GripSafetyData value.
        /// </summary>
        /// <param name="lateralSlippingRatio">Used to compute the lateral slipping coef. Divides the average lateral slipping coef.</param>
        /// <param name="smoothingLerpCoefficient">The coefficient applied to the grip safety ratio to lerp between the former value and the new one.</param>
        public GripSafetyData(float lateralSlippingRatio, float smoothingLerpCoefficient)
        {
            this.lateralSlippingRatio = lateralSlippingRatio;
            this.smoothingLerpCoefficient = smoothingLerpCoefficient;
        }
    }

    // - Helpers for the singleton data components.
    public static class GripSafetyHelper
    {
        public static void AddGripSafetyComponentsToEntity
        (EntityCommandBuffer entityCommandBuffer, Entity entity, BlobAssetReference<GripSafetySettingsBlob> gripSafetySettingsBlob)
        {
            // Starts at 1.0, full grip safety, so a driver is not slowed before its first update.
            entityCommandBuffer.AddComponent(entity, new GripSafetyCoefficient() { value = 1.0f});

            // The settings container is only added for a created blob; without it the entity never
            // matches the system query and keeps 1.0.
            if (gripSafetySettingsBlob.IsCreated)
            {
                entityCommandBuffer.AddComponent(entity, new GripSafetySettingsBlobContainer()
                    { blobReference = gripSafetySettingsBlob });
            }
        }
    }
    
    // - System
    [UpdateInGroup(typeof(AiTacticalLayerSystemGroup))]
    [UpdateBefore(typeof(ComputePathFollowingDrivingTargetsSystem))]
    [BurstCompile]
    public partial struct ComputeGripSafetyDataSystem : ISystem
    {
        EntityQuery _entityQuery;
        ComponentLookup<VehicleDynamicsInfosComponentData> _vehicleDynamicsInfosTypeRO;
        
        public void OnCreate(ref SystemState state)
        {
            // All four components are required, so entities lacking settings or a dynamics entity
            // are skipped entirely.
            _entityQuery = state.GetEntityQuery(
                ComponentType.ReadOnly<ActivateTag>(),
                ComponentType.ReadOnly<GripSafetyCoefficient>(),
                ComponentType.ReadOnly<GripSafetySettingsBlobContainer>(),
                ComponentType.ReadOnly<AiBehaviourDynamicsEntity>());
            
            state.RequireForUpdate(_entityQuery);

            // Read-only lookup so the parallel job can read the dynamics entity's infos from many
            // threads.
            _vehicleDynamicsInfosTypeRO = state.GetComponentLookup<VehicleDynamicsInfosComponentData>(true);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // The lookup must be refreshed every update before being handed to the job, or it goes
            // stale after structural changes.
            _vehicleDynamicsInfosTypeRO.Update(ref state);
            
            var gripCoefficientJob = new UpdateGripCoefficientJob
            {
                VehicleDynamicsInfosFromEntityRO = _vehicleDynamicsInfosTypeRO
            };
            
            // Gather job's datas to pass it to the corresponding job in the system.
            state.Dependency = gripCoefficientJob.ScheduleParallel(_entityQuery, state.Dependency);

        }

        public void OnDestroy(ref SystemState state)
        {
            
        }

        [BurstCompile]
        private partial struct UpdateGripCoefficientJob : IJobEntity
        {
            [ReadOnly] public ComponentLookup<VehicleDynamicsInfosComponentData> VehicleDynamicsInfosFromEntityRO;
            
            [BurstCompile]
            public void Execute(
                ref GripSafetyCoefficient gripSafetyCoefficient, 
                in AiBehaviourDynamicsEntity aiBehaviourDynamicsEntity, 
                in GripSafetySettingsBlobContainer gripSafetySettingsBlobContainer)
            {
                // The dynamics entity may lack the infos; the coefficient then keeps its last
                // value rather than being reset.
                if (!VehicleDynamicsInfosFromEntityRO.HasComponent(aiBehaviourDynamicsEntity.value))
                {
                    //  The vehicle dynamics infos are not available. Goodbye for now.
                    return;
                }
                
                // Get the grip safety blob settings to configure our computation.
                BlobAssetReference<GripSafetySettingsBlob> gripSafetyBlobSettings = gripSafetySettingsBlobContainer.blobReference;
                // Taken by ref so the blob struct is read in place, not copied.
                ref GripSafetySettingsBlob gss = ref gripSafetyBlobSettings.Value;

                if (gss.disableGripSafety)
                {
                    // Disabled grip safety forces the coefficient straight to 1.0 with no
                    // smoothing.
                    gripSafetyCoefficient.value = 1.0f;
                    return;
                }
                
                // Get the current average slipping coef to compute the grip coef for the Ai Driver.
                float averageSlippingCoef = VehicleDynamicsInfosFromEntityRO[aiBehaviourDynamicsEntity.value]
                    .NativeVehicleDynamicsInfos.AverageLateralSlippingCoef;
                
                // Compute the grip coefficient from the average lateral slipping coef.
                float gripCoefficient = ComputeGripCoefficient(averageSlippingCoef, gss.gripSafetyData.lateralSlippingRatio);
                
                // Lerp to smooth the actuator grip coefficient value between current & the new one.
                gripSafetyCoefficient.value = math.lerp(gripSafetyCoefficient.value, gripCoefficient, gss.gripSafetyData.smoothingLerpCoefficient);
            }

            /// <param name="averageLateralSlippingCoef">the average of all wheels lateral slipping coef.</param>
            /// <param name="lateralSlippingRatio">Divides the average lateral slipping coef.</param>
            /// <returns>The safety coef computed from this average.</returns>
            private float ComputeGripCoefficient(float averageLateralSlippingCoef, float lateralSlippingRatio)
            {
                // Ratio clamped to [0, 1]: slipping at or above lateralSlippingRatio counts as
                // full slip.
                float safetyCoef = math.clamp(averageLateralSlippingCoef / lateralSlippingRatio, 0.0f, 1.0f);
                // Squared falloff keeps small slips gentle, e.g. slip 0.5 with ratio 1 gives 1 -
                // 0.25 = 0.75, slip 1 gives 0.
                safetyCoef = 1.0f - (safetyCoef * safetyCoef);

                return safetyCoef;
            }
        }
    }
}
