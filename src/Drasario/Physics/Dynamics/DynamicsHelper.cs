/*
 * Attaches the full set of dynamics components to an entity in two ways: one writes through the
 * main world's EntityManager at runtime, the other records through an IBaker during baking. Both
 * build a DynamicsComponentData from the transform's local-to-world matrix and derive
 * DynamicsInfosComponentData from its NativeDynamics. Both store the dynamics blob reference and
 * pass the blob's mass, damping and center of mass to PhysicsHelper for the base physics
 * components. Only the runtime path adds the optional export tag, sets the velocity clean flags,
 * realigns the center of mass and adds a disabled ControlFromLocalTransformComponentData.
 */
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using UnityEngine;
using Unity.Entities;
using Unity.Physics;
using Unity.Physics.Authoring;
using Unity.Mathematics;

namespace Drasario.Physics.Dynamics
{
    public static class DynamicsHelper 
    {
        public static void AddDynamicsComponentDataToEntity(
            Entity entity,
            Transform transform,
            BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference,
            BaseColliderData baseColliderData,
            float3 colliderInertiaScale,
            Aabb localColliderAabb,
            bool useDynamicsInfosExport,
            AxisConstraintDynamicsData axisConstraintData = null,
            bool cleanHorizontalVelocityBelowNotMovingSpeed = false,
            bool cleanAngularVelocityBelowVerySlowRotationSpeedOnNotMovingSpeed = false,
            RealignCenterOfMassStrategy realignCenterOfMassStrategy = RealignCenterOfMassStrategy.None)
        {
            // The EntityManager comes from the main world held by CommonDOTSManager, so this
            // overload can only run once that manager and its main world exist.
            EntityManager em = CommonDOTSManager.Instance.GetMainWorld().EntityManager;

            var Trans = new TransformRefComponentData(transform);

            em.AddComponentData<TransformRefComponentData>(entity, Trans);

            if (useDynamicsInfosExport)
            {
                em.AddComponentData<DynamicsInfosExportTag>(entity, new DynamicsInfosExportTag());
            }

            #region DYNAMICS

            DynamicsComponentData dynamics = new DynamicsComponentData();

            dynamics.Init(entity, transform.localToWorldMatrix);

            // The clean flags are written before the component is added, so the value passed to
            // AddComponentData and to the infos Init below already carries them.
            dynamics.NativeDynamics.CleanHorizontalVelocityBelowNotMovingSpeed = cleanHorizontalVelocityBelowNotMovingSpeed;
            dynamics.NativeDynamics.CleanAngularVelocityBelowVerySlowRotationSpeedOnNotMovingSpeed = cleanAngularVelocityBelowVerySlowRotationSpeedOnNotMovingSpeed;

            em.AddComponentData<DynamicsComponentData>(entity, dynamics);

            DynamicsInfosComponentData dynamicsInfosComponentData = new DynamicsInfosComponentData();
            // The infos are built from NativeDynamics after the flags are set, so they match the
            // stored dynamics.
            dynamicsInfosComponentData.Init(dynamics.NativeDynamics);
            em.AddComponentData<DynamicsInfosComponentData>(entity, dynamicsInfosComponentData);

            #endregion

            #region DYNAMICS_DATA_BLOB

            DynamicsDataBlobContainer dynamicsDataBlobContainer = new DynamicsDataBlobContainer();

            dynamicsDataBlobContainer.BlobReference = dynamicsDataBlobReference;

            em.AddComponentData<DynamicsDataBlobContainer>(entity, dynamicsDataBlobContainer);

            #endregion

            #region BASE_PHYSICS

            // The center of mass is copied into a local so the realignment below can change it by
            // ref without writing into the blob asset.
            float3 LocalCenterOfMass = dynamicsDataBlobReference.Value.LocalCenterOfMass;

            // With the default RealignCenterOfMassStrategy.None the strategy is passed through
            // unchanged; the possibly adjusted value, not the blob's, goes to the base physics
            // components.
            PhysicsHelper.RealignCenterOfMass(ref LocalCenterOfMass, localColliderAabb, realignCenterOfMassStrategy);

            PhysicsHelper.AddBasePhysicsComponentsToEntity(
                em,
                entity,
                baseColliderData,
                transform,
                LocalCenterOfMass,
                dynamicsDataBlobReference.Value.Mass,
                colliderInertiaScale,
                dynamicsDataBlobReference.Value.LinearDamping,
                dynamicsDataBlobReference.Value.AngularDamping,
                localColliderAabb);

            #endregion

            // A null axisConstraintData, the default, or one whose HasConstraint returns false
            // adds no constraint component at all.
            if (axisConstraintData != null && axisConstraintData.HasConstraint())
            {
                var axisConstraintDynamicsComponentData = new AxisConstraintDynamicsComponentData()
                {
                    PositionConstraint = axisConstraintData.PositionConstraint,
                    RotationConstraint = axisConstraintData.RotationConstraint,
                };

                em.AddComponentData<AxisConstraintDynamicsComponentData>(entity, axisConstraintDynamicsComponentData);
            }

            // fixed step external forces control
            em.AddComponentData<ControlFromLocalTransformComponentData>(entity, new ControlFromLocalTransformComponentData());
            // The component is added and then disabled, so queries that require it enabled skip
            // this entity until something enables it.
            em.SetComponentEnabled<ControlFromLocalTransformComponentData>(entity, false);
        }

        /// <summary>
        /// Baking overload: it passes the blob's center of mass unchanged and adds no export tag,
        /// clean flags or ControlFromLocalTransformComponentData.
        /// </summary>
        public static void AddDynamicsComponentDataToEntity(
            IBaker baker,
            Entity entity,
            Transform transform,
            BlobAssetReference<DynamicsDataBlob> dynamicsDataBlobReference,
            BaseColliderData baseColliderData,
            float3 ColliderInertiaScale,
            Aabb localColliderAabb,
            AxisConstraintDynamicsData axisConstraintData = null)
        {
            #region TRANSFORM_REF

            TransformRefComponentData transRef = new TransformRefComponentData(transform);

            baker.AddComponent<TransformRefComponentData>(entity, transRef);

            #endregion

            #region DYNAMICS

            var dynamics = new DynamicsComponentData();

            dynamics.Init(entity, transform.localToWorldMatrix);

            baker.AddComponent<DynamicsComponentData>(entity, dynamics);

            var dynamicsInfosComponentData = new DynamicsInfosComponentData();
            // No clean flags are set on this path, so the infos start from the dynamics exactly as
            // Init left them.
            dynamicsInfosComponentData.Init(dynamics.NativeDynamics);
            baker.AddComponent<DynamicsInfosComponentData>(entity, dynamicsInfosComponentData);
            #endregion

            #region DYNAMICS_DATA_BLOB

            DynamicsDataBlobContainer dynamicsDataBlobContainer = new DynamicsDataBlobContainer();

            dynamicsDataBlobContainer.BlobReference = dynamicsDataBlobReference;

            baker.AddComponent<DynamicsDataBlobContainer>(entity, dynamicsDataBlobContainer);

            #endregion

            #region BASE_PHYSICS

            PhysicsHelper.AddBasePhysicsComponentsToEntity(
                baker,
                entity,
                baseColliderData,
                transform,
                dynamicsDataBlobReference.Value.LocalCenterOfMass,
                dynamicsDataBlobReference.Value.Mass,
                ColliderInertiaScale,
                dynamicsDataBlobReference.Value.LinearDamping,
                dynamicsDataBlobReference.Value.AngularDamping,
                localColliderAabb);

            #endregion

            if (axisConstraintData != null && axisConstraintData.HasConstraint())
            {
                var axisConstraintDynamicsComponentData = new AxisConstraintDynamicsComponentData()
                {
                    PositionConstraint = axisConstraintData.PositionConstraint,
                    RotationConstraint = axisConstraintData.RotationConstraint,
                };

                baker.AddComponent<AxisConstraintDynamicsComponentData>(entity, axisConstraintDynamicsComponentData);
            }
        }
    }
}
