/*
 * Turns a GameObject into a dynamics entity, either through the Convert path or through the nested
 * Baker. Both paths attach the same core set of components: a transform reference, a
 * DynamicsComponentData initialised from the linked transform's localToWorld, a
 * DynamicsInfosComponentData seeded from it, an optional ActivateTag, and a
 * ControlFromLocalTransformComponentData. That last component starts disabled and is enabled only
 * for kinematic bodies. Convert also builds a persistent DynamicsDataBlob from the
 * PhysicsBodyAuthoring and the serialized limits, and adds PhysicsWorldIndex, collision or trigger
 * buffers and graphical smoothing. The blob is disposed in OnDestroy.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Authoring;
using Unity.Physics.GraphicsIntegration;
using UnityEngine;
using Collider = Unity.Physics.Collider;

namespace Drasario.Physics.Dynamics
{
    /// <summary>
    /// Only one instance per GameObject is allowed, because both paths add single components of
    /// fixed types to the same entity.
    /// </summary>
    [DisallowMultipleComponent]
    public class DynamicsComponentDataAuthoring : MonoBehaviour, IConvertGameObjectToEntity
    {
        /// <summary>
        /// Only its localToWorldMatrix is read, to initialise the dynamics. When it is null, both
        /// paths fall back to the parent, and then to identity.
        /// </summary>
        [SerializeField]
        [Tooltip("Linked gameobject's transform. If undefined, will be defined by default to this gameobject's parent")]
        private Transform _linkedTransform;

        /// <summary>
        /// When true, both paths try to enable ControlFromLocalTransformComponentData. Each path
        /// enables it only if the body is kinematic and logs an error otherwise.
        /// </summary>
        [SerializeField]
        private bool _localTransformControlsDynamics;

        /// <summary>
        /// Decides whether an ActivateTag is added to the entity.
        /// </summary>
        [SerializeField]
        private bool _applyActivateTag = true;

        /// <summary>
        /// Read only by Convert. It takes priority over AddTriggerBuffer, because the trigger
        /// branch is an else-if.
        /// </summary>
        [SerializeField]
        public bool AddCollisionBuffer = true;

        /// <summary>
        /// Has effect only when AddCollisionBuffer is false, and only in Convert.
        /// </summary>
        [SerializeField]
        public bool AddTriggerBuffer = false;

        // Default values
        [SerializeField]
        private Vector3 _inertiaTensorSize = DynamicsDataBlob.DEFAULT.InertiaTensorSize;

        [SerializeField]
        private float _maxHorizontalSpeed = DynamicsDataBlob.DEFAULT.MaxHorizontalSpeed;

        [SerializeField]
        private float _maxVerticalSpeed = DynamicsDataBlob.DEFAULT.MaxVerticalSpeed;

        [SerializeField]
        private Vector3 _maxRotationSpeed = DynamicsDataBlob.DEFAULT.MaxRotationSpeed;

        [SerializeField] private float _maxSlowSpeed = DynamicsDataBlob.DEFAULT.MaxSlowSpeed;
        [SerializeField] private float _maxVerySlowSpeed = DynamicsDataBlob.DEFAULT.MaxVerySlowSpeed;

        [SerializeField] private float _maxNotMovingSpeed = DynamicsDataBlob.DEFAULT.MaxNotMovingSpeed;

        /// <summary>
        /// This value is already a squared rotation speed and is stored as is, without squaring
        /// again.
        /// </summary>
        [SerializeField]
        private float _maxVerySlowRotationSpeedSquare = DynamicsDataBlob.DEFAULT.MaxVerySlowRotationSpeedSquare;

        [SerializeField] private float _velocityCarryActivationTime = DynamicsDataBlob.DEFAULT.VelocityCarryActivationTime;

        [SerializeField]
        private float _velocityCarryDeactivationTime = DynamicsDataBlob.DEFAULT.VelocityCarryDeactivationTime;


        /// <summary>
        /// Holds the last blob created by Convert, so OnDestroy can dispose it.
        /// </summary>
        private BlobAssetReference<DynamicsDataBlob> _dynamicsDataBlobReference;


        public Transform LinkedTransform
        {
            get => _linkedTransform;
            set => _linkedTransform = value;
        }


        public void Convert(Entity entity, EntityManager entityManager)
        {
            Transform linkedTransform = _linkedTransform;
            // With no explicit link this falls back to the parent. A root object with neither
            // uses the identity matrix below.
            if (linkedTransform == null)
            {
                linkedTransform = transform.parent;
            }

            // The reference points at this object's transform, not at the linked one.
            TransformRefComponentData transformRefComponentData = new TransformRefComponentData(transform);
            entityManager.AddComponentData(entity, transformRefComponentData);


            DynamicsComponentData dynamicsComponentData = new DynamicsComponentData();
            NativeDynamics nativeDynamics = new NativeDynamics(entity);
            dynamicsComponentData.NativeDynamics = nativeDynamics;
            // Init receives the linked transform's matrix, or Matrix4x4.identity when neither a
            // link nor a parent exists.
            dynamicsComponentData.Init(entity, linkedTransform != null ? linkedTransform.localToWorldMatrix : Matrix4x4.identity);

            // mark it as the pre-update takes care of the dynamics using the local transform part
            dynamicsComponentData.NativeDynamics.IsDynamicsPreUpdatedAutomatically = true;
            // The component is added disabled on every entity, so enabling it later is only a flag
            // change.
            entityManager.AddComponent<ControlFromLocalTransformComponentData>(entity);
            entityManager.SetComponentEnabled<ControlFromLocalTransformComponentData>(entity, false);
            if(_localTransformControlsDynamics)
            {
                // This runs on the local struct before the AddComponentData call at 214, so any
                // change it makes to NativeDynamics is part of what gets stored.
                NativeDynamicsHelper.TrySetControlFromLocalTransform(ref dynamicsComponentData.NativeDynamics, entityManager, _localTransformControlsDynamics);
            }


            // The component is a struct and is copied here. Later edits to the local variable do
            // not reach the entity.
            entityManager.AddComponentData(entity, dynamicsComponentData);


            // Create the dynamics info component data that are used by the DynamicsHierarchyUpdater
            DynamicsInfosComponentData dynamicsInfosComponentData = new DynamicsInfosComponentData();
            // Initialised from the stored copy, which carries
            // IsDynamicsPreUpdatedAutomatically.
            dynamicsInfosComponentData.Init(in dynamicsComponentData.NativeDynamics);
            // The infos are built after the flag was set on NativeDynamics, so they carry
            // IsDynamicsPreUpdatedAutomatically = true.
            entityManager.AddComponentData(entity, dynamicsInfosComponentData);



            if (_applyActivateTag)
            {
                entityManager.AddComponentData(entity, new ActivateTag());
            }
            // The mass, centre of mass and damping come from the PhysicsBodyAuthoring on the same
            // GameObject. Without one, no blob container is added.
            if (TryGetComponent(out PhysicsBodyAuthoring physicsBodyAuthoring))
            {
                // apply the blob to get the mass
                DynamicsDataBlobContainer dynamicsDataBlobContainer = new DynamicsDataBlobContainer();

                // The builder uses temporary memory. The blob it produces is allocated
                // persistently and outlives the builder.
                BlobBuilder blobBuilder = new BlobBuilder(Allocator.Temp);
                ref DynamicsDataBlob dynamicsDataBlob = ref blobBuilder.ConstructRoot<DynamicsDataBlob>();
                // The centre of mass is taken from the body's custom mass distribution, while the
                // inertia tensor comes from _inertiaTensorSize and the mass. The constructor
                // derives the inverse mass and inverse inertia from those.
                dynamicsDataBlob = new DynamicsDataBlob(physicsBodyAuthoring.Mass, physicsBodyAuthoring.CustomMassDistribution.Transform.pos,
                    _inertiaTensorSize,
                    physicsBodyAuthoring.LinearDamping, physicsBodyAuthoring.AngularDamping,
                    _maxHorizontalSpeed, _maxVerticalSpeed,
                    _maxRotationSpeed,
                    _maxSlowSpeed, _maxVerySlowSpeed, _maxNotMovingSpeed, _maxVerySlowRotationSpeedSquare,
                    _velocityCarryActivationTime, _velocityCarryDeactivationTime
                );

                // The reference is kept in a field because persistent blobs are not freed
                // automatically. OnDestroy disposes it.
                _dynamicsDataBlobReference = blobBuilder.CreateBlobAssetReference<DynamicsDataBlob>(Allocator.Persistent);
                dynamicsDataBlobContainer.BlobReference = _dynamicsDataBlobReference;
                entityManager.AddComponentData(entity, dynamicsDataBlobContainer);

                // Disposing the builder does not affect the blob reference already created from
                // it.
                blobBuilder.Dispose();


            }
            else
            {
                // In this case the entity gets no DynamicsDataBlobContainer. Every later step
                // still runs.
                IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>($"The dynamics needs a Physics Body component to set the mass.");
            }


            // The entity will be added to the main physics world since they might have collider components inherited (from their bodies gameobject)
            entityManager.AddSharedComponentManaged(entity, new PhysicsWorldIndex());


            // Collision event
            if (AddCollisionBuffer)
            {
                // CalculateDetails = 1 asks for detailed collision data.
                CollisionEventBuffer collisionEventBuffer = new CollisionEventBuffer()
                {
                    CalculateDetails = 1
                };
                entityManager.AddComponentData(entity, collisionEventBuffer);
                entityManager.AddBuffer<CollisionEventArgs>(entity);
                entityManager.AddBuffer<StatefulCollisionEvent>(entity);
            }
            else if (AddTriggerBuffer)
            {
                // This is reached only when AddCollisionBuffer is false and AddTriggerBuffer is
                // true.
                entityManager.AddBuffer<StatefulTriggerEvent>(entity);
            }

            // Add the physics graphical smoothing.. seems to be optional.. and it does not change anything. Maybe because the gameobject is not reachable in the case of empty entities ?
            entityManager.AddComponentData(entity, new PhysicsGraphicalSmoothing());


            // Potentially apply the control from local transform component data to the entity if it is a kinematic physics body
            if (_localTransformControlsDynamics)
            {
                // Check physics mass property and assert it is kinematic
                if (entityManager.HasComponent<PhysicsMass>(entity))
                {
                    // PhysicsMass is read from the entity. It exists only if other conversion code
                    // has already added it.
                    PhysicsMass physicsMass = entityManager.GetComponentData<PhysicsMass>(entity);
                    if (physicsMass.IsKinematic)
                    {
                        ControlFromLocalTransformComponentData controlFromLocalTransformComponentData = new ControlFromLocalTransformComponentData();
                        // The control component is seeded from the body's actual PhysicsMass.
                        controlFromLocalTransformComponentData.Init(physicsMass);
                        entityManager.AddComponentData(entity, controlFromLocalTransformComponentData);
                        // Enabling is the step that activates the component. On every error branch
                        // it stays disabled, as set at 207.
                        entityManager.SetComponentEnabled<ControlFromLocalTransformComponentData>(entity, true);
                        IDrasarioLogger.LogDebug<PhysicsRuntimeTags.DynamicsLoggerTag>("Applying properly ControlFromLocalTransformComponentData to entity " + entity);
                    }
                    else
                    {
                        IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>("Could not apply properly ControlFromLocalTransformComponentData to entity " + entity + " because its underlying motion type is not kinematic");
                    }
                }
                else
                {
                    IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>("Cannot add ControlFromLocalTransformComponentData since there's no physics mass");
                }
            }
        }

        /// <summary>
        /// Frees the persistent blob created by Convert. The IsCreated check skips this when
        /// Convert never built one.
        /// </summary>
        private void OnDestroy()
        {
            // A default BlobAssetReference reports IsCreated false, so objects without a
            // PhysicsBodyAuthoring are skipped here.
            if (_dynamicsDataBlobReference.IsCreated)
            {
                _dynamicsDataBlobReference.Dispose();
            }
        }

        /// <summary>
        /// The baking counterpart of Convert. It adds the transform reference, dynamics, infos,
        /// ActivateTag and control component. It does not add a blob, PhysicsWorldIndex, event
        /// buffers or smoothing, and it does not set IsDynamicsPreUpdatedAutomatically.
        /// </summary>
        private class DynamicsComponentDataAuthoringBaker : Baker<DynamicsComponentDataAuthoring>
        {
            public override void Bake(DynamicsComponentDataAuthoring authoring)
            {
                // Registers the explicit link so edits to it trigger a rebake. The parent fallback
                // is not registered here.
                DependsOn(authoring._linkedTransform);

                Transform linkedTransform = authoring._linkedTransform;
                if (linkedTransform == null)
                {
                    linkedTransform = authoring.transform.parent;
                }

                // Dynamic usage asks baking to keep the entity's transform components, so it can
                // move at runtime.
                Entity entity = GetEntity(TransformUsageFlags.Dynamic);

                TransformRefComponentData transformRefComponentData = new TransformRefComponentData(authoring.transform);
                AddComponent(entity, transformRefComponentData);

                DynamicsComponentData dynamicsComponentData = new DynamicsComponentData();
                NativeDynamics nativeDynamics = new NativeDynamics(entity);
                dynamicsComponentData.NativeDynamics = nativeDynamics;
                dynamicsComponentData.Init(entity, linkedTransform != null ? linkedTransform.localToWorldMatrix : Matrix4x4.identity);
                // Stored before the infos are built, which read the local copy.
                AddComponent(entity, dynamicsComponentData);


                // Create the dynamics info component data that are used by the DynamicsHierarchyUpdater
                DynamicsInfosComponentData dynamicsInfosComponentData = new DynamicsInfosComponentData();
                dynamicsInfosComponentData.Init(in dynamicsComponentData.NativeDynamics);
                AddComponent(entity, dynamicsInfosComponentData);


                if(authoring._applyActivateTag)
                {
                    AddComponent(entity, new ActivateTag());
                }

                // Add local to parent to later update dynamics (default disabled assuming it is not a kinematic body)
                AddComponent<ControlFromLocalTransformComponentData>(entity);
                SetComponentEnabled<ControlFromLocalTransformComponentData>(entity, false);
                if (authoring._localTransformControlsDynamics)
                {
                    // Checks the authoring motion type instead of a runtime PhysicsMass component.
                    if (authoring.gameObject.TryGetComponent(out PhysicsBodyAuthoring physicsBodyAuthoring) && physicsBodyAuthoring.MotionType == BodyMotionType.Kinematic)
                    {
                        ControlFromLocalTransformComponentData controlFromLocalTransformComponentData = new ControlFromLocalTransformComponentData();
                        // Seeds the control component from a kinematic unit-sphere mass, not from
                        // the body's own values as Convert does.
                        controlFromLocalTransformComponentData.Init(PhysicsMass.CreateKinematic(MassProperties.UnitSphere));
                        // SetComponent overwrites the component added at 355 rather than adding a
                        // second one.
                        SetComponent(entity, controlFromLocalTransformComponentData);
                        SetComponentEnabled<ControlFromLocalTransformComponentData>(entity, true);
                        IDrasarioLogger.LogDebug<PhysicsRuntimeTags.DynamicsLoggerTag>("Applying properly ControlFromLocalTransformComponentData to entity " + entity);
                    }
                    else
                    {
                        IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>("Cannot add ControlFromLocalTransformComponentData since there's no kinematic physics body authoring");
                    }
                }


            }
        }
    }

}
