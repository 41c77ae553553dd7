/*
 * Links a GameObject to one physics entity in the main ECS world. It writes commands into that
 * entity's components: pose, velocity, pause state, control mode, mass and activation tags. It
 * reads back the per-entity infos that DynamicsExportSystem produces. Init stores the entity,
 * registers with DynamicsSingleton and subscribes a fixed-step callback that advances a frame
 * counter. The many Get* readers go through TryReadDynamicsInfos, which caches one export record
 * per counter value for the current frame and one for the previous frame. Destroy undoes Init's
 * registrations and destroys the entity after completing outstanding jobs.
 */
using System;
using System.Runtime.CompilerServices;
using Drasario.Physics.DOTS;
using UnityEngine;
using Drasario.Common;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.GraphicsIntegration;
using Unity.Transforms;

namespace Drasario.Physics.Dynamics
{
    [HelpURL("https://wiki.example/physics/dynamics-from-graphics")]
    public class Dynamics : MonoBehaviour, IPausable
    {
        /// <summary>
        /// Flag selectors passed to Flags.GetBit on the exported infos; each picks one state bit
        /// that the export system reports for this body.
        /// </summary>
        private const int InTheAirFlag = 128;
        private const int ConstraintFreeFlag = 4096; // Is in a state where there isn't an active external constraint
        private const int MovingSlowlyFlag = 1;
        private const int DontApplyGraphicalSmoothingFlag = 256;

        /// <summary>
        /// Entity.Null until Init runs and again after Destroy; every ECS call below addresses this
        /// entity, so most methods need Init to have run first.
        /// </summary>
        private Entity _entityECS = Entity.Null;

        public Entity EntityECS => _entityECS;
        public bool IsInstanciated => (EntityECS != Entity.Null);
        
        private ControlMode _controlMode;
        public Transform Transform => transform;
        public ControlMode ControlMode => _controlMode;

        /// <summary>
        /// Handle resolved once in Init and reused by GetDynamicsExportSystem to reach the
        /// unmanaged export system by reference on every read.
        /// </summary>
        private SystemHandle _dynamicsExportSystemHandle;
        /// <summary>
        /// Counts fixed simulation steps since Init; it is the key that decides whether a cached
        /// export record is still current.
        /// </summary>
        private uint _curExportFrame;
        protected uint CurExportFrame => _curExportFrame;
        /// <summary>
        /// One-entry caches keyed by export frame: one holds the current-frame record, the other
        /// the previous-frame record, so repeated getter calls within a step read the export system
        /// at most once each.
        /// </summary>
        private ExportInfosFrame<DynamicsExportInfos> _exportInfosFrame;
        private ExportInfosFrame<DynamicsExportInfos> _exportInfosPreviousFrame;
        /// <summary>
        /// Mirrors whether DynamicsCopyTransformExcludeTag was added by
        /// SetDontApplyDynamicsCopyTransform; ApplyNativeDynamicsToTransform depends on it.
        /// </summary>
        private bool _dontApplyDynamicsCopyTransform;
        private float _colliderMassScale = 1;
        public float ColliderMassScale
        {
            get => _colliderMassScale;
            // Setting the scale rebuilds PhysicsMass at once, so the entity must already exist;
            // Init's own inertia scale assignment bypasses this rebuild.
            set
            {
                _colliderMassScale = value;
                CreateOrUpdatePhysicMassComponent();
            }
        }
        private Vector3 _colliderInertiaScale = Vector3.one;
        public virtual Vector3 ColliderInertiaScale
        {
            get => _colliderInertiaScale;
            set
            {
                _colliderInertiaScale = value;
                CreateOrUpdatePhysicMassComponent();
            }
        }

        private Action<CollisionEventArgs> _collisionEventHandler;

        /// <summary>
        /// Subscribing attaches collision-event components to the entity and unsubscribing the last
        /// handler removes them, so collision data is only gathered while someone listens.
        /// </summary>
        public event Action<CollisionEventArgs> CollisionEventHandler
        {
            add
            {
                // Components are added only on the first subscription; later subscribers reuse
                // them. This uses the default injection world, not the main world used elsewhere.
                if (_collisionEventHandler is null && World.DefaultGameObjectInjectionWorld != null)
                {
                    CollisionEventBuffer collisionEventBuffer = new CollisionEventBuffer
                    {
                        CalculateDetails = 1,
                    };
                    var _entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                    _entityManager.AddComponentData(EntityECS, collisionEventBuffer);
                    _entityManager.AddBuffer<StatefulCollisionEvent>(EntityECS);
                }

                // Removing before adding keeps a handler from being subscribed twice: subscribing
                // the same delegate again leaves one copy, not two.
                _collisionEventHandler -= value;
                _collisionEventHandler += value;
            }

            remove
            {
                _collisionEventHandler -= value;

                // Only when the last handler leaves (the delegate becomes null) are the buffers
                // taken off the entity.
                if (_collisionEventHandler is null && World.DefaultGameObjectInjectionWorld != null)
                {
                    // To remove, to the opposite as the add (see above)
                    var _entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
                    _entityManager.RemoveComponent<CollisionEventBuffer>(EntityECS);
                    _entityManager.RemoveComponent(EntityECS, ComponentType.ReadWrite<StatefulCollisionEvent>());
                }
            }
        }

        /// <summary>
        /// Must run before any other member that touches the entity or the export system.
        /// Registration, system handle lookup and the frame-counter subscription all happen here
        /// and are reversed in Destroy.
        /// </summary>
        public virtual void Init(Entity entity, Vector3 colliderInertiaScale)
        {
            _entityECS = entity;
            _colliderInertiaScale = colliderInertiaScale;
            TrueSingleton<DynamicsSingleton>.Instance.TryAddDynamicsEntity(this);

            var _world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
            _dynamicsExportSystemHandle = _world.Unmanaged.GetExistingUnmanagedSystem<DynamicsExportSystem>();
            // Each fixed step end bumps _curExportFrame, which invalidates the cached export
            // records.
            _world.GetExistingSystemManaged<EndFixedStepSimulationCallbackSystem>().UpdateHandler += UpdateCurExportFrame;
        }

        private void UpdateCurExportFrame(float fixedDeltaTime)
        {
            _curExportFrame++;
        }

        /// <summary>
        /// Overridable factory; derived types can return another collider wrapper bound to this
        /// instance.
        /// </summary>
        protected virtual BaseCollider CreateCollider()
        {
            return new DynamicsCollider(this);
        }
        
        /// <summary>
        /// Each flag getter returns false when no export record can be read, so "not readable" and
        /// "flag clear" look the same to callers. The same holds for the other readers below, which
        /// return zero, Vector3.zero or identity on failure.
        /// </summary>
        public bool IsInTheAir(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.Flags.GetBit(InTheAirFlag);
            }

            return false;
        }

        public bool IsConstraintFree(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.Flags.GetBit(ConstraintFreeFlag);
            }

            return false;
        }

        public bool IsMovingSlowly(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.Flags.GetBit(MovingSlowlyFlag);
            }

            return false;
        }

        public bool GetDontApplyGraphicalSmoothing(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.Flags.GetBit(DontApplyGraphicalSmoothingFlag);
            }

            return false;
        }

        /// <summary>
        /// Writes the request into the native dynamics struct; the matching getter reads the
        /// exported flag, so the new value is seen there only after the export system runs again.
        /// </summary>
        public void SetDontApplyGraphicalSmoothing(bool value)
        {
            var _entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
            var dynamicsComponentData = _entityManager.GetComponentData<DynamicsComponentData>(EntityECS);
            dynamicsComponentData.NativeDynamics.DontApplyGraphicalSmoothing = value;
            _entityManager.SetComponentData(EntityECS, dynamicsComponentData);
        }
                
        public bool GetDontApplyDynamicsCopyTransform()
        {
            return _dontApplyDynamicsCopyTransform;
        }

        /// <summary>
        /// Adding DynamicsCopyTransformExcludeTag tells the ECS side not to copy the physics pose
        /// to the Transform; ApplyNativeDynamicsToTransform then lets managed code do that copy
        /// itself.
        /// </summary>
        public void SetDontApplyDynamicsCopyTransform(bool value)
        {
            var _entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance
                .GetMainWorld().EntityManager;
            var dynamicsComponentData = _entityManager.GetComponentData<DynamicsComponentData>(EntityECS);
            _entityManager.SetComponentData(EntityECS, dynamicsComponentData);
            _dontApplyDynamicsCopyTransform = value;
            if (value)
            {
                _entityManager.AddComponent<DynamicsCopyTransformExcludeTag>(EntityECS);
            }
            else
            {
                _entityManager.RemoveComponent<DynamicsCopyTransformExcludeTag>(EntityECS);
            }
        }

        /// <summary>
        /// Copies the native pose to the Transform only when the ECS copy is excluded; returns
        /// false, leaving the Transform untouched, when the ECS side owns the copy.
        /// </summary>
        public virtual bool ApplyNativeDynamicsToTransform()
        {
            if (!GetDontApplyDynamicsCopyTransform())
            {
                return false;
            }

            var _entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance
                .GetMainWorld().EntityManager;
            var dynamicsComponentData = _entityManager.GetComponentData<DynamicsComponentData>(EntityECS);
             transform.position = dynamicsComponentData.NativeDynamics.Position;
             transform.rotation = dynamicsComponentData.NativeDynamics.Rotation;

            return true;
        }

        /// <summary>
        /// Returns the AABB carried in the exported infos, or a default Aabb when nothing can be
        /// read.
        /// </summary>
        public Aabb GetColliderLocalBounds(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.ColliderAabb;
            }

            return new Aabb();
        }

        /// <summary>
        /// Computes the AABB directly from the collider blob, without the export system; used by
        /// GetPositionFromFrontPosition.
        /// </summary>
        private Aabb GetColliderLocalBounds(PhysicsCollider physicsCollider)
        {
            return physicsCollider.Value.Value.CalculateAabb();
        }
        
        /// <inheritdoc cref="DynamicsExportInfos.FrameCount"/>
        public int GetFrameCount(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.FrameCount;
            }

            return 0;
        }

        /// <inheritdoc cref="DynamicsExportInfos.ElapsedTime"/>
        public float GetElapsedTime(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.ElapsedTime;
            }

            return 0;
        }

        /// <inheritdoc cref="DynamicsExportInfos.MaxVelocityScaled"/>
        public float GetMaxVelocityScaled(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.MaxVelocityScaled;
            }

            return 0;
        }

        /// <inheritdoc cref="DynamicsExportInfos.Position"/>
        public Vector3 GetPosition(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.Position;
            }

            return Vector3.zero;
        }

        /// <inheritdoc cref="DynamicsExportInfos.Rotation"/>
        public Quaternion GetRotation(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.Rotation;
            }

            return Quaternion.identity;
        }

        /// <inheritdoc cref="DynamicsExportInfos.LinearVelocity"/>
        public Vector3 GetVelocity(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.LinearVelocity;
            }

            return Vector3.zero;
        }

        /// <inheritdoc cref="DynamicsExportInfos.GetLocalVector"/>
        public Vector3 GetLocalVelocity(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.GetLocalVector(exportInfos.LinearVelocity);
            }

            return Vector3.zero;
        }

        /// <inheritdoc cref="DynamicsExportInfos.LinearVelocity"/>
        public float GetLongitudinalVelocity(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.GetAxisLocalVector(Axis.Z, exportInfos.LinearVelocity);
            }

            return 0;
        }

        /// <inheritdoc cref="DynamicsExportInfos.LinearVelocity"/>
        public float GetLongitudinalVelocityInKmph(bool usePreviousFrame = true)
        {
            return GetLongitudinalVelocity(usePreviousFrame) * Constants.MpsToKmph;
        }

        /// <inheritdoc cref="DynamicsExportInfos.LinearVelocity"/>
        public float GetLateralVelocity(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.GetAxisLocalVector(Axis.X, exportInfos.LinearVelocity);
            }

            return 0;
        }

        /// <inheritdoc cref="DynamicsExportInfos.LinearVelocity"/>
        public float GetLateralVelocityInKmph(bool usePreviousFrame = true)
        {
            return GetLateralVelocity(usePreviousFrame) * Constants.MpsToKmph;
        }

        public Vector3 GetAngularVelocity(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.AngularVelocity;
            }

            return Vector3.zero;
        }

        /// <inheritdoc cref="DynamicsExportInfos.AngularVelocity"/>
        public float GetLocalAngularVelocity(Axis axis, bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.GetAxisLocalVector(axis, exportInfos.AngularVelocity);
            }

            return 0;
        }

        /// <inheritdoc cref="DynamicsExportInfos.LinearAcceleration"/>
        public Vector3 GetLinearAcceleration(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.LinearAcceleration;
            }

            return Vector3.zero;
        }

        /// <inheritdoc cref="DynamicsExportInfos.LinearAccelerationSmoothed"/>
        public Vector3 GetLinearAccelerationSmoothed(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.LinearAccelerationSmoothed;
            }

            return Vector3.zero;
        }

        /// <inheritdoc cref="DynamicsExportInfos.SlipAngle"/>
        public float GetSlipAngleInDeg(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.SlipAngle * Constants.RadToDeg;
            }

            return 0;
        }

        /// <inheritdoc cref="DynamicsExportInfos.GroundNormal"/>
        public Vector3 GetGroundNormal(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.GroundNormal;
            }

            return Vector3.zero;
        }

        /// <inheritdoc cref="DynamicsExportInfos.Gravity"/>
        public Vector3 GetGravity(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.Gravity;
            }

            return Vector3.zero;
        }
        
        /// <inheritdoc cref="DynamicsExportInfos.DistanceTraveled"/>
        public float GetDistanceTraveled(bool usePreviousFrame = true)
        {
            if (TryReadDynamicsInfos(out var exportInfos, usePreviousFrame))
            {
                return exportInfos.DistanceTraveled;
            }

            return 0;
        }

        /// <summary>
        /// Rebuilds PhysicsMass from the baked blob and the current scales. A blob with InvMass of
        /// zero yields a kinematic mass that ignores both scales. Otherwise, for example, a blob
        /// Mass of 1200 with _colliderMassScale 0.5 gives a dynamic mass of 600. The component is
        /// set if present and added if not, so it can run both at setup and on later scale changes.
        /// </summary>
        protected void CreateOrUpdatePhysicMassComponent()
        {
            var _entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
            var dynamicsBlobContainer = _entityManager.GetComponentData<DynamicsDataBlobContainer>(EntityECS);
            PhysicsMass physicsMass;
            if (dynamicsBlobContainer.BlobReference.Value.InvMass != 0.0f)
            {
                physicsMass = PhysicsHelper.CreateDynamicsPhysicMassComponent(
                    dynamicsBlobContainer.BlobReference.Value.InertiaTensorSize,
                    dynamicsBlobContainer.BlobReference.Value.LocalCenterOfMass,
                    dynamicsBlobContainer.BlobReference.Value.Mass * _colliderMassScale,
                    (float3)ColliderInertiaScale);
            }
            else
            {
                physicsMass = PhysicsHelper.CreateKinematicPhysicMassComponent(dynamicsBlobContainer.BlobReference.Value.InertiaTensorSize);
            }

            if (_entityManager.HasComponent<PhysicsMass>(EntityECS))
            {
                _entityManager.SetComponentData(EntityECS, physicsMass);
            }
            else
            {
                _entityManager.AddComponentData(EntityECS, physicsMass);
            }
        }

        /// <summary>
        /// Called from outside this class to forward a collision; does nothing when there are no
        /// subscribers.
        /// </summary>
        internal void SendCollisionEvent(CollisionEventArgs collisionEventArgs)
        {
            _collisionEventHandler?.Invoke(collisionEventArgs);
        }

        /// <summary>
        /// Unity calls this when the GameObject is destroyed, routing teardown through the
        /// overridable Destroy.
        /// </summary>
        internal void OnDestroy()
        {
            Destroy();
        }

        /// <summary>
        /// Only clears velocity; position and rotation stay where they are until the next physics
        /// update writes them.
        /// </summary>
        public virtual void Reset()
        {
            // Tries to keep the transform after the reset (and up until the physic update re set it to the physic position
            ResetTransform();
        }

        /// <summary>
        /// Safe to call more than once: the entity is destroyed only while it is non-null, and the
        /// singletons are checked before use. During shutdown the main world or manager may already
        /// be gone, and then only the singleton removal and handler clearing run.
        /// </summary>
        public virtual void Destroy()
        {
            if (BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.HasInstance &&
                BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld() != null)
            {
                var world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
                var _entityManager = world.EntityManager;
                // Jobs that still hold this entity, such as the physics export, must finish before
                // it is destroyed.
                if (EntityECS != Entity.Null)
                {
                    // Otherwise, destroying the entity can lead to crash ('inconsistent lockedEntitiesWriteSystemeIDs') if there are jobs in progress with this entity, such as physics export.
                    _entityManager.CompleteAllTrackedJobs();
                    _entityManager.DestroyEntity(EntityECS);
                    // Resetting to Entity.Null makes IsInstanciated false and stops later calls
                    // from addressing a destroyed entity.
                    _entityECS = Entity.Null;
                }

                // Unsubscribes the frame counter; the current frame stops advancing, so cached
                // records stay frozen.
                world.GetExistingSystemManaged<EndFixedStepSimulationCallbackSystem>().UpdateHandler -= UpdateCurExportFrame;
            }

            if (TrueSingleton<DynamicsSingleton>.HasInstance)
            {
                TrueSingleton<DynamicsSingleton>.Instance.TryRemoveDynamics(this);
            }
            
            // Drops all collision subscribers; no component removal happens here since the entity
            // is already gone.
            _collisionEventHandler = null;
        }

        /// <summary>
        /// This is called when deactivation/disabling
        /// </summary>
        public virtual void Deactivate()
        {
            if (BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld() != null &&
                EntityECS != Entity.Null)
            {
                var _entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
                _entityManager.SetComponentEnabled<ControlFromLocalTransformComponentData>(_entityECS, false);
                _entityManager.RemoveComponent<ActivateTag>(EntityECS);
                _entityManager.RemoveComponent<PhysicsWorldIndex>(EntityECS);
            }
        }

        /// <summary>
        /// This is called when activation/enabling
        /// </summary>
        public virtual void Activate()
        {
            // Unlike Destroy, this checks the manager's Instance without HasInstance, so the scene
            // manager must exist.
            if (BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld() != null &&
                EntityECS != Entity.Null)
            {
                var _entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
                _entityManager.AddComponent<ActivateTag>(EntityECS);
                if (!_entityManager.HasComponent<PhysicsWorldIndex>(EntityECS))
                {
                    // A default PhysicsWorldIndex puts the body back in physics world 0; the check
                    // avoids adding the shared component twice.
                    _entityManager.AddSharedComponentManaged(EntityECS, new PhysicsWorldIndex());
                }
            }
        }

        /// <summary>
        /// On pause the Transform is first snapped to the native pose, so the visible object
        /// matches where physics stopped. Returns true even when the world is unavailable and
        /// nothing was written.
        /// </summary>
        public bool TryPauseSimulation(bool isSimulationPaused)
        {
            if (BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.HasInstance &&
                BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld() != null)
            {
                var _entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance
                    .GetMainWorld().EntityManager;
                var dynamicsComponentData = _entityManager.GetComponentData<DynamicsComponentData>(EntityECS);

                if (isSimulationPaused)
                {
                    Transform.position = dynamicsComponentData.NativeDynamics.Position;
                    Transform.rotation = dynamicsComponentData.NativeDynamics.Rotation;
                    dynamicsComponentData.NativeDynamics.IsSimulationPaused = true;
                }
                else
                {
                    dynamicsComponentData.NativeDynamics.IsSimulationPaused = false;
                }

                _entityManager.SetComponentData(_entityECS, dynamicsComponentData);
            }

            return true;
        }

        public void OnGamePaused()
        {
            TryPauseSimulation(true);
        }

        public void OnGameResumed()
        {
            TryPauseSimulation(false);
        }

        /// <summary>
        /// Set to the given transform, the transform is set to the native system.
        /// </summary>
        public void SetTransformWithVelocity(Vector3 position, Quaternion rotation, bool clearVelocity,
            bool frontPosition = false)
        {
            // Reads and writes through the fixed-step command buffer system's lookups and
            // EntityManager, so the new pose is in the components before the next simulation step.
            if (BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.HasInstance &&
                BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld() != null)
            {
                var beginSimulationEntityCommandBuffer = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>
                    .Instance.GetMainWorld().GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();
                var _entityManager = beginSimulationEntityCommandBuffer.EntityManager;
                var dynamicsComponentLookup = beginSimulationEntityCommandBuffer.GetComponentLookup<DynamicsComponentData>();
                var localToWorldComponentLookup = beginSimulationEntityCommandBuffer.GetComponentLookup<LocalToWorld>();
                var physicsColliderLookup = beginSimulationEntityCommandBuffer.GetComponentLookup<PhysicsCollider>(true);
                var graphicalSmoothingComponentLookup = beginSimulationEntityCommandBuffer.GetComponentLookup<PhysicsGraphicalSmoothing>();

                // The pose is applied only when both DynamicsComponentData and LocalToWorld exist;
                // otherwise the entity is left unchanged, though smoothing is still reset below.
                if (dynamicsComponentLookup.TryGetComponent(EntityECS, out var dynamicsComponentData) &&
                    localToWorldComponentLookup.TryGetComponent(EntityECS, out var localToWorldComponent))
                {
                    Vector3 localPosition = position;
                    // If we need to set the transform with the front position of the dynamics
                    // We need to get the rear position of the dynamics based on the collider aabb.
                    if (frontPosition && physicsColliderLookup.TryGetComponent(EntityECS, out var physicsCollider))
                    {
                        localPosition = GetPositionFromFrontPosition(dynamicsComponentData, physicsCollider, position);
                    }

                    // The native pose and LocalToWorld get the same values, so the physics step
                    // and the rendered matrix agree at once rather than one frame later.
                    dynamicsComponentData.NativeDynamics.Position = localPosition;
                    dynamicsComponentData.NativeDynamics.Rotation = rotation;

                    if (clearVelocity)
                    {
                        dynamicsComponentData.NativeDynamics.ClearVelocity();
                    }

                    // Builds a rotation-plus-translation matrix with unit scale. The Transform is
                    // then read back from it, so the GameObject, LocalToWorld and native dynamics
                    // all show the same pose.
                    localToWorldComponent.Value = new float4x4(rotation, localPosition);
                    Transform.position = localToWorldComponent.Position;
                    Transform.rotation = localToWorldComponent.Rotation;
                    _entityManager.SetComponentData(_entityECS, dynamicsComponentData);
                    _entityManager.SetComponentData(EntityECS, localToWorldComponent);
                }

                // We need to reset the smoothing, otherwise it will not appear in the right spot as the interpolation will interpolate from the previous spot where the transform was.
                if (graphicalSmoothingComponentLookup.TryGetComponent(EntityECS, out var graphicalSmoothingComponent))
                {
                    // ApplySmoothing is set to 0 on the entity's PhysicsGraphicalSmoothing
                    // component.
                    graphicalSmoothingComponent.ApplySmoothing = 0;
                    _entityManager.SetComponentData(EntityECS, graphicalSmoothingComponent);
                }
            }
        }

        /// <summary>
        /// Set to the given transform, the transform is set to the native system.
        /// </summary>
        public void SetTransformWithVelocity(Transform transform, bool clearVelocity, bool frontPosition = false)
        {
            // Convenience overload that takes the world position and rotation of the given
            // Transform.
            SetTransformWithVelocity(transform.position, transform.rotation, clearVelocity, frontPosition);
        }

        /// <summary>
        /// Moves the given point back along the body's current Z axis by the collider AABB's Z
        /// extent. For example, a front point at (0,0,10), Z axis (0,0,1) and Extents.z of 4 give
        /// (0,0,6). The axis comes from the native dynamics before the new rotation is applied.
        /// </summary>
        protected Vector3 GetPositionFromFrontPosition(DynamicsComponentData dynamicsComponentData,
            PhysicsCollider physicsCollider, Vector3 frontPosition)
        {
            var colliderAABB = GetColliderLocalBounds(physicsCollider);
            var rearPosition = frontPosition - (Vector3)dynamicsComponentData.NativeDynamics.GetAxis(Axis.Z) * colliderAABB.Extents.z;
            return rearPosition;
        }

        /// <summary>
        /// Try to keep the transform after the reset (and up until the physic update re sets it to the physic position)
        /// </summary>
        private void ResetTransform()
        {
            // Reset therefore keeps position and rotation and only zeroes motion.
            ClearVelocity();
        }

        /// <summary>
        /// Used currently only in the AI feature to stop any residue movements.
        /// </summary>
        public virtual void ClearVelocity()
        {
            // Uses the default injection world, while most other methods use the manager's main
            // world; both must refer to the world that holds the entity.
            var _entityManager = World.DefaultGameObjectInjectionWorld.EntityManager;
            var dynamicsComponentData = _entityManager.GetComponentData<DynamicsComponentData>(EntityECS);
            dynamicsComponentData.NativeDynamics.ClearVelocity();
            _entityManager.SetComponentData(EntityECS, dynamicsComponentData);
        }
        
        /// <summary>
        /// Returns the export system by reference through the unsafe system ref, so the call below
        /// acts on the live system, not a copy.
        /// </summary>
        private unsafe ref DynamicsExportSystem GetDynamicsExportSystem()
        {
            var world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
            return ref world.Unmanaged.GetUnsafeSystemRef<DynamicsExportSystem>(_dynamicsExportSystemHandle);
        }

        /// <summary>
        /// Read the physics export infos for this dynamics. Only reads if they are not already read.
        /// </summary>
        protected bool TryReadDynamicsInfos(out DynamicsExportInfos dynamicsExportInfos, bool previousFrame)
        {
            // Cache check: with CurExportFrame at 10, a previous-frame request is served from
            // cache when the stored frame is 9, and a current-frame request when it is 10. Any
            // other stored frame falls through to a fresh read.
            if (previousFrame)
            {
                if (_exportInfosPreviousFrame.CurFrame == CurExportFrame - 1)
                {
                    dynamicsExportInfos = _exportInfosPreviousFrame.ExportInfos;
                    return true;
                }
            }
            else
            {
                if (_exportInfosFrame.CurFrame == CurExportFrame)
                {
                    dynamicsExportInfos = _exportInfosFrame.ExportInfos;
                    return true;
                }
            }

            // Read the data for this frame.
            if (GetReadExportInfos(out dynamicsExportInfos, previousFrame))
            {
                if (previousFrame)
                {
                    // Stores the frame the record belongs to, one before the counter, matching the
                    // check above.
                    _exportInfosPreviousFrame.CurFrame = CurExportFrame - 1;
                    _exportInfosPreviousFrame.ExportInfos = dynamicsExportInfos;
                }
                else
                {
                    _exportInfosFrame.CurFrame = CurExportFrame;
                    _exportInfosFrame.ExportInfos = dynamicsExportInfos;
                }

                return true;
            }
            
            return false;
        }

        private bool GetReadExportInfos(out DynamicsExportInfos dynamicsExportInfos, bool previousFrame)
        {
            return GetDynamicsExportSystem().TryReadDynamicsInfos(EntityECS, out dynamicsExportInfos, previousFrame);
        }

        /// <summary>
        /// Control mode will ensure that when we do a ECS sync the native dynamics will be aligned to the Transform component.
        /// When it ends, it will be in reactive mode.
        /// </summary>
        /// <param name="controlMode"></param>
        public virtual void SetControlMode(ControlMode controlMode)
        {
            // The managed copy is stored before the ECS write; if the entity lookup throws,
            // ControlMode already reports the new mode.
            _controlMode = controlMode;
            var world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
            var dynamicsComponentData = world.EntityManager.GetComponentData<DynamicsComponentData>(EntityECS);
            dynamicsComponentData.NativeDynamics.SetControlMode(controlMode);
            world.EntityManager.SetComponentData(EntityECS, dynamicsComponentData);
        }
        
        /// <summary>
        /// (Un)controls Local Transform of this dynamics.
        /// </summary>
        /// <returns>True if local transform controls the dynamic. False otherwise.</returns>
        public bool ToggleControlFromLocalTransform()
        {
            // For example, if control is enabled and disabling succeeds, this returns false; if
            // the change fails, it returns true, the unchanged state.
            bool controlledFromLocalTransform = IsControlFromLocalTransformEnabled();
            if (TrySetControlFromLocalTransform(!controlledFromLocalTransform))
            {
                return !controlledFromLocalTransform;
            }
            
            // If failed to change the control mode, return the initial value.
            return controlledFromLocalTransform;
        }

        /// <returns>True if local transform controls the dynamic. False otherwise.</returns>
        public bool IsControlFromLocalTransformEnabled()
        {
            // Reads the enabled state of the enableable ControlFromLocalTransformComponentData;
            // Deactivate turns it off.
            return BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance
                .GetMainWorld().EntityManager.IsComponentEnabled<ControlFromLocalTransformComponentData>(_entityECS);
        }
        
        /// <returns>True if the operation has succeeded.</returns>
        public bool TrySetControlFromLocalTransform(bool localTransformControlsDynamics)
        {
            var world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
            if (world is null)
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>("No dynamics world");
                return false;
            }

            var dynamicsComponentData = world.EntityManager.GetComponentData<DynamicsComponentData>(EntityECS);
            // The helper changes the native struct by reference. The component is written back
            // only on success, so a refused change leaves the entity as it was.
            if (NativeDynamicsHelper.TrySetControlFromLocalTransform(ref dynamicsComponentData.NativeDynamics,
                    world.EntityManager, localTransformControlsDynamics))
            {
                world.EntityManager.SetComponentData(EntityECS, dynamicsComponentData);
                return true;
            }

            return false;
        }
    }
}
