/*
 * Tracks where one wheel meets the ground. The surface point, normal and physics material come
 * from the wheel's raycast, and non-hero vehicles whose ray misses fall back onto the racing
 * line's plane. A per-material ground offset then raises the surface along its normal; it is
 * sampled by distance travelled on the current material and blended from the previous offset over
 * the material's lerping distance after a switch. UpdateOffset needs the surface fields and
 * material blob to be current, and it saves SurfacePosition as the start of the next call's
 * distance. GetPlane turns the offset point and normal into a plane.
 */
using Unity.Entities;
using Unity.Mathematics;
using Drasario.Physics.DOTS;
using Drasario.RacingLine.DOTS;
using Unity.Physics;
using System;
using System.Runtime.CompilerServices;
using Drasario.Physics;
using Drasario.DOTS;

namespace Drasario.Vehicle.DOTS
{
    public struct GroundInfos
    {
        /// <summary>
        /// Moves the contact point along the normal by CurrentGroundOffset; position (0, 0, 0),
        /// normal (0, 1, 0) and offset 0.02 give (0, 0.02, 0).
        /// </summary>
        public float3 OffsetedSurfacePosition { get { return SurfacePosition + CurrentGroundOffset * SurfaceNormal; } }

        public float3 SurfaceNormal;
        public float3 SurfacePosition;
        public PhysicsMaterialExtraInfosBlob PhysicsMaterialExtraInfosBlob;

        public Guid OffsetPhysicsMaterialExtraInfosGuid;
        public float CurrentGroundOffset;
        public float PreviousGroundOffset;
        /// <summary>
        /// This is movement across the current material, reduced by the patch distance the blob
        /// returns on each offset update.
        /// </summary>
        public float TraveledDistance;
        /// <summary>
        /// True while the offset is blending from PreviousGroundOffset after a switch to a material
        /// with a positive lerping distance.
        /// </summary>
        public bool NeedsToLerpWithPreviousMaterial;

        public float3 SurfacePositionAtEndOfPreviousFrame;

        public void InitGroundOffsetInformation(float3 initialContactPosition, float initialTraveledDistance = 0)
        {
            ResetGroundOffsetInformation(ref this, initialContactPosition, initialTraveledDistance);
        }

        public static void ResetGroundOffsetInformation(ref GroundInfos groundInfos, float3 resetPosition, float resetTraveledDistance = 0)
        {
            // Resetting the stored GUID makes the next UpdateOffset compare the current material
            // against default and record it.
            groundInfos.OffsetPhysicsMaterialExtraInfosGuid = default;
            groundInfos.SurfacePositionAtEndOfPreviousFrame = resetPosition;
            groundInfos.TraveledDistance = resetTraveledDistance;
            groundInfos.NeedsToLerpWithPreviousMaterial = false;

            // Samples the offset at the reset distance, and PreviousGroundOffset copies it so no
            // blend starts from a stale value.
            groundInfos.CurrentGroundOffset = groundInfos.PhysicsMaterialExtraInfosBlob.GetGroundOffSetCoefficientFromDistance(groundInfos.TraveledDistance);
            groundInfos.PreviousGroundOffset = groundInfos.CurrentGroundOffset;
        }
        public static void UpdateOffset(ref GroundInfos groundInfos)
        {
            // A different GUID means a material change, and on that call TraveledDistance is not
            // advanced.
            if (groundInfos.PhysicsMaterialExtraInfosBlob.GUID != groundInfos.OffsetPhysicsMaterialExtraInfosGuid)
            {
                // With no material recorded before, nothing blends; a real switch restarts the
                // distance at 0 and blends only if the new lerping distance is positive.
                if (groundInfos.OffsetPhysicsMaterialExtraInfosGuid != PhysicsMaterialExtraInfosBlob.EMPTY_GUID)
                {
                    groundInfos.TraveledDistance = 0;
                    groundInfos.NeedsToLerpWithPreviousMaterial = groundInfos.PhysicsMaterialExtraInfosBlob.GroundOffsetLerpingDistance > 0;
                }
                groundInfos.OffsetPhysicsMaterialExtraInfosGuid = groundInfos.PhysicsMaterialExtraInfosBlob.GUID;
            }
            else
            {
                // The cross product's length is the movement perpendicular to the normal: 1 unit
                // along x on a y-up normal counts 1, while 0.5 along the normal counts 0.
                groundInfos.TraveledDistance += math.length(math.cross(groundInfos.SurfacePosition - groundInfos.SurfacePositionAtEndOfPreviousFrame, groundInfos.SurfaceNormal));

                // Blending ends once the lerping distance is covered, or immediately when that
                // distance is not positive.
                if (groundInfos.PhysicsMaterialExtraInfosBlob.GroundOffsetLerpingDistance <= 0 ||
                    groundInfos.TraveledDistance >= groundInfos.PhysicsMaterialExtraInfosBlob.GroundOffsetLerpingDistance)
                {
                    groundInfos.NeedsToLerpWithPreviousMaterial = false;
                }
            }
        
            if (groundInfos.PhysicsMaterialExtraInfosBlob.IsValid())
            {
                // Subtracting the returned patch distance rebases TraveledDistance for the next
                // call.
                groundInfos.CurrentGroundOffset = groundInfos.PhysicsMaterialExtraInfosBlob.GetRandomGroundOffSetCoefficientFromDistance(groundInfos.TraveledDistance, out float randomPatchDistance);
                groundInfos.TraveledDistance -= randomPatchDistance;

                if (groundInfos.NeedsToLerpWithPreviousMaterial)
                {
                    // PreviousGroundOffset stays fixed while blending; old 0.05, new 0.01 and
                    // distance 0.5 of 2 give t = 0.25 and an offset of 0.04.
                    groundInfos.CurrentGroundOffset = math.lerp(groundInfos.PreviousGroundOffset, groundInfos.CurrentGroundOffset, groundInfos.TraveledDistance / groundInfos.PhysicsMaterialExtraInfosBlob.GroundOffsetLerpingDistance);
                }
                else
                {
                    groundInfos.PreviousGroundOffset = groundInfos.CurrentGroundOffset;
                }
            }
            else
            {
                // Without a valid material blob, the ground is not offset at all.
                groundInfos.CurrentGroundOffset = 0;
            }

            groundInfos.SurfacePositionAtEndOfPreviousFrame = groundInfos.SurfacePosition;
        }

        #region Extensions
        /// <summary>
        /// Builds a plane through the offset point with the surface normal, so users see the ground
        /// raised by CurrentGroundOffset.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Plane GetPlane(in GroundInfos groundInfos)
        {
            var groundInfosCopy = groundInfos;
            return PhysicsPlaneExtensions.PlaneFromDirection(groundInfosCopy.OffsetedSurfacePosition, groundInfos.SurfaceNormal);
        }
        #endregion

        #region Utilities
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool ComputeGroundFromRaycast(ref GroundInfos groundInfos, bool hasPhysicsMaterialExtraInfosComponentData, in PhysicsMaterialExtraInfosComponentData physicsMaterialExtraInfosSharedComponentData, in RaycastComponentData raycastComponentData)
        {
            // Defaults for a miss: an up normal at the ray's end point and no material, so a
            // missing wheel sees ground at full ray reach.
            groundInfos.SurfaceNormal = new float3(0, 1, 0);
            groundInfos.SurfacePosition = raycastComponentData.RaycastInput.End;
            groundInfos.PhysicsMaterialExtraInfosBlob = default;

            if (raycastComponentData.HasValidHit())
            {
                // The material is taken only when the hit entity carries the extra-infos
                // component.
                if (hasPhysicsMaterialExtraInfosComponentData)
                {
                    groundInfos.PhysicsMaterialExtraInfosBlob = physicsMaterialExtraInfosSharedComponentData.PhysicsMaterialExtraInfosBlob;
                }
                groundInfos.SurfaceNormal = raycastComponentData.RaycastHit.SurfaceNormal; // ref points to ground and not chassis ComponentData
                groundInfos.SurfacePosition = raycastComponentData.RaycastHit.Position;

                return true;
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ComputeGroundFromRaycastWithRacingLine(ref GroundInfos groundInfos, bool hasPhysicsMaterialExtraInfosComponentData, in PhysicsMaterialExtraInfosComponentData physicsMaterialExtraInfosSharedComponentData, in RaycastComponentData raycastComponentData, in VehicleDynamicsComponentData dynamicsComponentData, in RacingLineContainer racingLineContainer, in RacingLineRegistration racingLineRegistration, in PhysicsMaterialExtraInfosBlob defaultMaterialExtraInfosBlob)
        {
            groundInfos.SurfaceNormal = new float3(0, 1, 0);
            groundInfos.SurfacePosition = raycastComponentData.RaycastInput.End;
            groundInfos.PhysicsMaterialExtraInfosBlob = default;

            // The helper sets the same defaults, so on a miss they remain unless the racing-line
            // fallback succeeds.
            if (!ComputeGroundFromRaycast(ref groundInfos, hasPhysicsMaterialExtraInfosComponentData, physicsMaterialExtraInfosSharedComponentData, raycastComponentData))
            {
                // Hero vehicles keep the raycast defaults on a miss. Others intersect the ray with
                // the plane through the racing line's approximate position, using its up vector as
                // the normal.
                if (!dynamicsComponentData.NativeVehicleDynamics.IsHero)
                {
                    float3 wayDirection = RacingLineHelpers.GetUp(racingLineContainer.racingLine, racingLineRegistration.value);
                    float3 wayPosition = RacingLineHelpers.GetApproximatePosition(racingLineContainer.racingLine, racingLineRegistration.value);

                    // Only when the segment from Start to End crosses that plane does the wheel
                    // take the crossing point, the up vector and the default material.
                    if (MathUtils.IntersectLineSegmentPlane(new MathUtils.LineSegment(raycastComponentData.RaycastInput.Start, raycastComponentData.RaycastInput.End), wayPosition, wayDirection, out float3 waySurface))
                    {
                        groundInfos.SurfaceNormal = wayDirection;
                        groundInfos.SurfacePosition = waySurface;
                        groundInfos.PhysicsMaterialExtraInfosBlob = defaultMaterialExtraInfosBlob;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void ComputeGround(ref GroundInfos groundInfos, in VehicleDynamicsComponentData dynamicsComponentData, Entity entityWheel, in ComponentLookup<RacingLineContainer> racingLineContainersFromEntityRO, in ComponentLookup<RacingLineRegistration> racingLineRegistrationFromEntityRO,
            in PhysicsMaterialExtraInfosBlob defaultMaterialExtraInfosBlob, in ComponentLookup<RaycastComponentData> raycastComponentDatas, in ComponentLookup<PhysicsMaterialExtraInfosComponentData> physicsMaterialExtraInfosComponentDatas)
        {
            PhysicsMaterialExtraInfosComponentData physicsMaterialExtraInfosComponentData = PhysicsMaterialExtraInfosComponentData.NULL;

            // The indexer requires the wheel entity to have a RaycastComponentData.
            RaycastComponentData raycastComponentData = raycastComponentDatas[entityWheel];

            // Material data comes from the entity the ray hit; NULL is kept when that entity lacks
            // the component.
            bool hasPhysicsMaterialExtraInfosComponentData = physicsMaterialExtraInfosComponentDatas.HasComponent(raycastComponentData.RaycastHit.Entity);
            if (hasPhysicsMaterialExtraInfosComponentData) physicsMaterialExtraInfosComponentData = physicsMaterialExtraInfosComponentDatas[raycastComponentData.RaycastHit.Entity];

            // Racing-line fallback applies only when the vehicle's ECS entity has both a container
            // and a registration.
            if (racingLineContainersFromEntityRO.TryGetComponent(dynamicsComponentData.NativeVehicleDynamics.EntityECS, out RacingLineContainer racingLineContainer) &&
                racingLineRegistrationFromEntityRO.TryGetComponent(dynamicsComponentData.NativeVehicleDynamics.EntityECS, out RacingLineRegistration racingLineRegistration))
            {
                ComputeGroundFromRaycastWithRacingLine(ref groundInfos, hasPhysicsMaterialExtraInfosComponentData, physicsMaterialExtraInfosComponentData, raycastComponentData, dynamicsComponentData, racingLineContainer, racingLineRegistration, defaultMaterialExtraInfosBlob);
            }
            else
            {
                ComputeGroundFromRaycast(ref groundInfos, hasPhysicsMaterialExtraInfosComponentData, physicsMaterialExtraInfosComponentData, raycastComponentData);
            }
        }
        #endregion
    }
}
