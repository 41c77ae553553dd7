/*
 * Sets up and runs one traffic car's physics as ECS data driven from a MonoBehaviour.
 * InstantiateComponents creates the car's main entity with collider, dynamics, physics and traffic
 * components, then a separate grazing trigger entity that follows it. Activate and Deactivate add
 * and remove the trigger's ActivateTag and PhysicsWorldIndex so the trigger can be switched in and
 * out of the physics world, and Destroy removes the trigger entity. The public getters read
 * exported dynamics data from the unmanaged TrafficDynamicsExportSystem through a two-slot
 * per-frame cache.
 */
using Drasario.DOTS;
using Drasario.Core.DOTS;
using Drasario.Physics.Dynamics;
using Drasario.Physics;
using Drasario.Physics.DOTS;
using Unity.Entities;
using Unity.Collections;
using Unity.Physics;
using Unity.Mathematics;
using Unity.Transforms;
using Drasario.GCU3.Dynamics.System;
using Drasario.GCU3.Catalogs;
using System.Runtime.CompilerServices;
using Drasario.Common;
using UnityEngine;

namespace Drasario.GCU3.Dynamics
{
	public sealed class TrafficDynamics : global::Drasario.Physics.Dynamics.Dynamics
	{
		/// <summary>
		/// Cache slots stamped with the export frame they hold: one for the current frame and one
		/// for the previous frame, so repeated getter calls in a frame query the export system once
		/// per slot.
		/// </summary>
		ExportInfosFrame<TrafficDynamicsExportInfos> _exportInfosFrame;
		ExportInfosFrame<TrafficDynamicsExportInfos> _exportInfosPreviousFrame;

		/// <summary>
		/// Captured in Init and used by GetTrafficDynamicsExportSystem to reach the unmanaged
		/// export system.
		/// </summary>
		private SystemHandle _trafficDynamicsExportSystemHandle;

        private TrafficDynamicsDescription _dynamicsData;
        public TrafficDynamicsDescription DynamicsData => _dynamicsData;

        private Unity.Entities.World _world;

		/// <summary>
		/// Entity.Null until CreateGrazingEntity runs and again after Destroy; Destroy, Activate
		/// and Deactivate all check it before touching the entity.
		/// </summary>
		private Entity _grazingTriggerEntity;

		#region GameObject Lifecycle
		void Start()
		{
			// Registration here is paired with the unregistration in OnDestroy.
			PauseManager.Instance.RegisterPausable(this);
		}

		void OnDestroy()
		{
			PauseManager.Instance.UnregisterPausable(this);
            // Tearing down here means the trigger entity goes away together with the GameObject.
            Destroy();
		}

		public override void Destroy()
		{
            // The trigger entity is only destroyed while its world still exists; resetting it to
            // Entity.Null keeps a second Destroy call from destroying it again.
            if (_world != null && _world.IsCreated)
            {
                var entityManager = _world.EntityManager;
                if (_grazingTriggerEntity != Entity.Null)
                {
                    _world.EntityManager.DestroyEntity(_grazingTriggerEntity);
                    _grazingTriggerEntity = Entity.Null;
                }
            }

            base.Destroy();
		}
		#endregion

		/// <summary>
		/// Builds the whole ECS setup for this car. Both blobs are looked up by the description's
		/// UniqueId; if the dynamics blob is not loaded an error is logged and setup stops there,
		/// if the traffic dynamics blob is not loaded only an error is logged and setup continues
		/// with a default reference.
		/// </summary>
		public void InstantiateComponents(TrafficDynamicsDescription trafficDynamicsDescription, BaseColliderData baseColliderData, float targetLongitudinalVelocityInKmph = 0f, float initialLongitudinalVelocityInKmph = 0f)
        {
            _dynamicsData = trafficDynamicsDescription;

			_world = CommonDOTSManager.Instance.GetMainWorld();

			var entityManager = _world.EntityManager;
			// Main entity that carries every component of this car; the grazing trigger entity
			// refers back to it.
			var entity = entityManager.CreateEntity();

			var transformRefComponentData = new TransformRefComponentData(transform);
			entityManager.AddComponentData(entity, transformRefComponentData);

			// Init runs before the other components are added and stores the export system handle
			// the getters rely on.
			Init(entity, TrafficDynamicsManager.Instance.ColliderInertiaScale);

			// Setup Filterting
			var collideFilter = new CollisionFilter()
			{
				BelongsTo = TrafficDynamicsManager.Instance.TrafficCarBelongsTo.Value,
				CollidesWith = TrafficDynamicsManager.Instance.TrafficCarCollidesWith.Value,				
			};
			// The returned collider is kept so its AABB can be passed to the physics setup below.
			var physicsCollider = BaseColliderHelper.AddPhysicsColliderComponent(entityManager, entity, baseColliderData, collideFilter);

			// Import Struct = Export Struct because not need of managed class to export datas
			entityManager.AddComponentData(entity, default(DynamicsInfosExportTag));

			// Dynamics
			var dynamicsDataComponentData = new DynamicsComponentData();
			dynamicsDataComponentData.Init(entity, transform.localToWorldMatrix);
			// Sets the native dynamics to FromLocalTransform control mode and enables automatic
			// pre-update.
			dynamicsDataComponentData.NativeDynamics.SetControlMode(ControlMode.FromLocalTransform);
			dynamicsDataComponentData.NativeDynamics.IsDynamicsPreUpdatedAutomatically = true;
			var dynamicsInfosComponentData = new DynamicsInfosComponentData();
			dynamicsInfosComponentData.Init(in dynamicsDataComponentData.NativeDynamics);

			// An invalid native dynamics only produces an error here; the components are still
			// added.
			if (dynamicsDataComponentData.NativeDynamics.IsValid == false)
				Debug.LogError("TrafficDynamics : NativeDynamics is not valid ! Check if Traffic Dynamics Data blob has been loaded !");

			entityManager.AddComponentData(entity, dynamicsInfosComponentData);

			// On this early return the entity keeps its collider, export tag and infos but gets
			// none of the physics, dynamics or traffic components below, and no grazing trigger.
			if (BlobAssetManager.Instance.TryGetBlobAssetReference<DynamicsDataBlob>((int)trafficDynamicsDescription.UniqueId, out var dynamicsDataBlobAssetReference) == false)
			{
				Debug.LogError("Can't access to Traffic car dynamics data blob from BlobAssetManager. Try synchronous load.");
				return;
			}

			var dynamicsDataBlobContainer = new DynamicsDataBlobContainer();
			dynamicsDataBlobContainer.BlobReference = dynamicsDataBlobAssetReference;
			entityManager.AddComponentData(entity, dynamicsDataBlobContainer);
		
			// Physics
			PhysicsHelper.AddBasePhysicsComponentsToEntity(entityManager, entity, baseColliderData, transform, dynamicsDataBlobAssetReference.Value.LocalCenterOfMass,
				dynamicsDataBlobAssetReference.Value.Mass, TrafficDynamicsManager.Instance.ColliderInertiaScale, dynamicsDataBlobAssetReference.Value.LinearDamping,
				dynamicsDataBlobAssetReference.Value.AngularDamping, PhysicsHelper.ComputeAabbFromCollider(physicsCollider));

			// When the component is already present, AddComponentData just writes the value again.
			entityManager.AddComponentData(entity, transformRefComponentData);

			var trafficDynamicsComponentData = new TrafficDynamicsComponentData();
			// The dynamics component is passed by ref and added only after this call, so what gets
			// stored is its state after traffic initialization.
			trafficDynamicsComponentData.Init(ref dynamicsDataComponentData, trafficDynamicsDescription.TrafficDynamicsData,
				targetLongitudinalVelocityInKmph, initialLongitudinalVelocityInKmph);

			entityManager.AddComponentData(entity, dynamicsDataComponentData);
			entityManager.AddComponentData(entity, trafficDynamicsComponentData);

			if (BlobAssetManager.Instance.TryGetBlobAssetReference<TrafficDynamicsDataBlob>((int)trafficDynamicsDescription.UniqueId,
				out var trafficDynamicsDataBlobAssetReference) == false)
			{
				Debug.LogError("Can't access to Traffic car dynamics data blob from BlobAssetManager.");
			}

			var trafficDynamicsDataBlobContainer = new TrafficDynamicsDataBlobContainer();
			trafficDynamicsDataBlobContainer.BlobReference = trafficDynamicsDataBlobAssetReference;
			entityManager.AddComponentData(entity, trafficDynamicsDataBlobContainer);

			// Spawn rejection is set up only when the masks overlap. Example: an ignore mask of
			// 0b0100 and a collides-with mask of 0b0110 AND to 0b0100, so the component is added;
			// 0b1000 against 0b0110 gives 0 and it is skipped.
			if ((TrafficDynamicsManager.Instance.TrafficCarIgnoreCollisionOnSpawn.Value & TrafficDynamicsManager.Instance.TrafficCarCollidesWith.Value) != 0)
			{
				var collisionsRejectionFilterComponentData = new CollisionsRejectionFilterComponentData()
				{
					CollisionFilterToReject = TrafficDynamicsManager.Instance.TrafficCarIgnoreCollisionOnSpawn.Value,
					CollisionFilterToRejectNext = TrafficDynamicsManager.Instance.TrafficCarIgnoreCollisionOnSpawn.Value,
					KeepCurrentCollisionFilter = false,
				};
				entityManager.AddComponentData(entity, collisionsRejectionFilterComponentData);
			}

			entityManager.AddComponentData(entity, new ControlFromLocalTransformComponentData());
			// Added but disabled, so the component exists and can be enabled later without a
			// structural change.
			entityManager.SetComponentEnabled<ControlFromLocalTransformComponentData>(entity, false);

			entityManager.AddComponent<ColliderLinkAddTag>(entity); // Like Vehicle 
			
			// Built last, once the main entity it follows is complete.
			CreateGrazingEntity(trafficDynamicsDescription, baseColliderData, entity, entityManager);
		}

		void CreateGrazingEntity(TrafficDynamicsDescription trafficDynamicsDescription, BaseColliderData baseColliderData, Entity mainEntity, EntityManager entityManager)
		{
			_grazingTriggerEntity = entityManager.CreateEntity();

			// The trigger's size is derived from the car's own collider type and dimensions.
			ColliderDimensionData grazingTriggerColliderDimensions = trafficDynamicsDescription.ComputeGrazingTriggerColliderDimensionData(baseColliderData.ColliderType, baseColliderData.ColliderDimensionData);

			BaseColliderData grazingTriggerColliderData = trafficDynamicsDescription.CreateGrazingTriggerColliderData(grazingTriggerColliderDimensions);

			// A separate filter lets the trigger meet different layers than the car body.
			CollisionFilter colliderFilter = new CollisionFilter()
			{
				BelongsTo = TrafficDynamicsManager.Instance.TrafficCarGrazingTriggerBelongsTo.Value,
				CollidesWith = TrafficDynamicsManager.Instance.TrafficCarGrazingTriggerCollidesWith.Value
			};

			var colliderPhysicsCollider = BaseColliderHelper.AddPhysicsColliderComponent(entityManager, _grazingTriggerEntity, grazingTriggerColliderData, colliderFilter);

			// Both transforms start from the GameObject's current pose with scale 1.
			var localToWorld = new LocalToWorld { Value = transform.localToWorldMatrix };
			entityManager.AddComponentData(_grazingTriggerEntity, localToWorld);

			var localTransform = new LocalTransform
			{
				Position = transform.position,
				Rotation = transform.rotation,
				Scale = 1.0f
			};

			entityManager.AddComponentData(_grazingTriggerEntity, localTransform);
			entityManager.AddComponentData(_grazingTriggerEntity, new PhysicsVelocity());
			entityManager.AddBuffer<StatefulTriggerEvent>(_grazingTriggerEntity);
			entityManager.AddComponentData(_grazingTriggerEntity, new ActivateTag());
			// Zero offsets keep the trigger placed on ParentEntity, the car's main entity.
			entityManager.AddComponentData(_grazingTriggerEntity, new CarryColliderComponentData { 
															PlacementOffset = float3.zero,
															RotationOffset = quaternion.identity,
															ParentEntity = mainEntity });

            entityManager.AddComponentData(_grazingTriggerEntity, new GrazingTriggerTag());

            // For a crossable zone, the front and rear are taken as the max and min z of the
            // trigger collider's AABB.
            if (trafficDynamicsDescription.TrafficDynamicsData.CanGrazingZoneBeCrossed)
            {
				Aabb grazingTriggerAABB = PhysicsHelper.ComputeAabbFromCollider(colliderPhysicsCollider);

                var grazingCrossableTrigger = new GrazingCrossableTrigger()
                {
                    FrontZ = grazingTriggerAABB.Max.z,
                    RearZ = grazingTriggerAABB.Min.z
                };

                entityManager.AddComponentData(_grazingTriggerEntity, grazingCrossableTrigger);
            }
        }

		public override void Init(Entity entity, Vector3 colliderInertiaScale)
		{
			base.Init(entity, colliderInertiaScale);

			var world = CommonDOTSManager.Instance.GetMainWorld();
			// Uses the same main world the components are created in.
			_trafficDynamicsExportSystemHandle = world.Unmanaged.GetExistingUnmanagedSystem<TrafficDynamicsExportSystem>();
		}

		public override void Activate()
		{
			base.Activate();

            if(CommonDOTSManager.Instance.GetMainWorld() != null)
            {
				var entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;

				// Only ignore on spawn if concerned :
				if ((TrafficDynamicsManager.Instance.TrafficCarIgnoreCollisionOnSpawn.Value & TrafficDynamicsManager.Instance.TrafficCarCollidesWith.Value) != 0)
				{
					var collisionsRejectionFilterComponentData = new CollisionsRejectionFilterComponentData()
					{
						CollisionFilterToReject = TrafficDynamicsManager.Instance.TrafficCarIgnoreCollisionOnSpawn.Value,
						CollisionFilterToRejectNext = TrafficDynamicsManager.Instance.TrafficCarIgnoreCollisionOnSpawn.Value,
						KeepCurrentCollisionFilter = false,
					};
					entityManager.SetComponentData(EntityECS, collisionsRejectionFilterComponentData);
				}

				// Restores what Deactivate removed. A PhysicsWorldIndex with its default value
				// places the trigger in physics world 0, the default Unity Physics world.
				if(_grazingTriggerEntity != Entity.Null)
				{
					if (!entityManager.HasComponent<ActivateTag>(_grazingTriggerEntity))
						entityManager.AddComponent<ActivateTag>(_grazingTriggerEntity);

					if (!entityManager.HasComponent<PhysicsWorldIndex>(_grazingTriggerEntity))
						entityManager.AddSharedComponentManaged(_grazingTriggerEntity, new PhysicsWorldIndex());
				}
			}
		}

		public override void Deactivate()
		{
            // HasInstance is checked before Instance is touched, so a deactivation during scene
            // teardown does nothing once the manager is gone.
            if (BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.HasInstance == true && CommonDOTSManager.Instance.GetMainWorld() != null && _grazingTriggerEntity != Entity.Null)
            {
				var entityManager = CommonDOTSManager.Instance.GetMainWorld().EntityManager;

				if (entityManager.HasComponent<ActivateTag>(_grazingTriggerEntity))
					entityManager.RemoveComponent<ActivateTag>(_grazingTriggerEntity);

				if (entityManager.HasComponent<PhysicsWorldIndex>(_grazingTriggerEntity))
					entityManager.RemoveComponent<PhysicsWorldIndex>(_grazingTriggerEntity);
			}

            // The trigger is taken out before the base deactivation runs.
            base.Deactivate();
		}

		public float GetEnginePedalPosition()
        {
            // All of these getters read the previous export frame's data and return 0, Guid.Empty
            // or false when none is available.
            if (TryReadDynamicsInfos(out var exportInfos, true))
            {
	            return exportInfos.EnginePedalPosition;
            }

            return 0.0f;
        }

        public float GetBrakingPedalPosition()
        {
            if (TryReadDynamicsInfos(out var exportInfos, true))
            {
	            return exportInfos.BrakingPedalPosition;
            }

            return 0.0f;
        }

        public float GetSteeringPosition()
        {
            if (TryReadDynamicsInfos(out var exportInfos, true))
            {
                return exportInfos.SteeringPosition;
            }

            return 0.0f;
        }

        public global::System.Guid GetGroundMaterial()
        {
            if (TryReadDynamicsInfos(out var exportInfos, true))
            {
                return exportInfos.PhysicsMaterialExtraInfosBlob.GUID;
            }
            
            return global::System.Guid.Empty;
        }

        public bool IsTooLongInTheAir()
        {
	        return TryReadDynamicsInfos(out var exportInfos, true) && exportInfos.IsTooLongInTheAir;
        }

        ref TrafficDynamicsExportSystem GetTrafficDynamicsExportSystem()
        {
	        // Useful to call an unsafe system or a system that is not visible from the standard D.O.T.S runtime (or from within GC.. as GC can't see system in ECS) 
	        return ref CommonDOTSManager.Instance.GetMainWorld().Unmanaged.GetUnsafeSystemRef<TrafficDynamicsExportSystem>(_trafficDynamicsExportSystemHandle);
        }

        /// <summary>
        /// Example: at CurExportFrame 42 a previous-frame read hits the cache only if its slot is
        /// stamped 41. Otherwise it queries the export system and, on success, stamps the slot with
        /// 41. A failed query leaves both slots untouched.
        /// </summary>
        bool TryReadDynamicsInfos(out TrafficDynamicsExportInfos trafficDynamicsExportInfos, bool previousFrame = false)
        {
	        if (previousFrame)
	        {
		        // Read from cache
		        if (_exportInfosPreviousFrame.CurFrame == CurExportFrame - 1)
		        {
			        trafficDynamicsExportInfos = _exportInfosPreviousFrame.ExportInfos;
			        return true;
		        }
	        }
	        // curframe 
	        else
	        {
		        // Read from cache
		        if (_exportInfosFrame.CurFrame == CurExportFrame)
		        {
			        trafficDynamicsExportInfos = _exportInfosFrame.ExportInfos;
			        return true;
		        }
	        }

	        // Read from ECS
	        if (GetReadExportInfos(out trafficDynamicsExportInfos, previousFrame))
	        {
		        // Write to cache
		        // Previous frame
		        if (previousFrame)
		        {
			        _exportInfosPreviousFrame.CurFrame = CurExportFrame - 1;
			        _exportInfosPreviousFrame.ExportInfos = trafficDynamicsExportInfos;
		        }
		        // current frame
		        else
		        {
			        _exportInfosFrame.CurFrame = CurExportFrame;
			        _exportInfosFrame.ExportInfos = trafficDynamicsExportInfos;
		        }
		        return true;
	        }

	        return false;
        }

        bool GetReadExportInfos(out TrafficDynamicsExportInfos dynamicsExportInfos, bool previousFrame = false)
        {
	        ref var trafficDynamicsExportSystem = ref GetTrafficDynamicsExportSystem();
            // Looks the data up by this car's main entity.
            return trafficDynamicsExportSystem.TryReadTrafficDynamicsInfos(EntityECS, out dynamicsExportInfos, previousFrame);
        }
	}
} 
