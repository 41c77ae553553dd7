/*
 * Scene manager that pushes inspector settings into ECS singletons of the main world and exposes
 * network replication settings as read-only properties. In Awake it builds two persistent queries,
 * makes sure one entity exists for each singleton, then writes the ground correction coefficients
 * and the raycast and ground physics categories into them. Values are copied once, so changing the
 * serialized fields after Awake leaves the singletons unchanged. OnDestroy destroys both singleton
 * entities through the same queries before disposing them.
 */
using Drasario.Common;
using Drasario.Common.RealTimeNetwork;
using Drasario.DOTS;
using Drasario.Physics.DOTS;
using Unity.Collections;
using Unity.Entities;
using Unity.Physics.Authoring;
using UnityEngine;

namespace Drasario.Physics.Dynamics 
{
    public sealed class DynamicsManager : IGenericManager<DynamicsManager>
    {
        /// <summary>
        /// The network packing settings and send interval are only read through the properties
        /// below; nothing in this class uses them itself.
        /// </summary>
        [Header("Network")]
        [SerializeField]
        private float _motionMessageSentTimeInterval = 0.1f;

        [SerializeField]
        private FloatPackingSize _floatPackingSizeOnSerialization = FloatPackingSize.Bytes4;

        [SerializeField]
        private UnitVector3PackingSize _unitVector3PackingSizeOnSerialization = UnitVector3PackingSize.Bytes12;

        [SerializeField]
        private QuaternionPackingSize _quaternionPackingSizeOnSerialization = QuaternionPackingSize.Bytes16;
        
        /// <summary>
        /// These two coefficients are copied into ConstrainedDynamicsSingletonComponentData in
        /// Awake.
        /// </summary>
        [Header("Constained Dynamics")]
        [SerializeField]
        private float _groundColliderProportionalCorrectionCoefficient = 1f;

        [SerializeField]
        private float _groundColliderRaisingDamperCoefficient = 0.8f;

        /// <summary>
        /// These categories are copied into PhysicsTagsComponentData in Awake; the ground category
        /// is also exposed through GroundBelongsTo.
        /// </summary>
        [Header("Physics Tags")]
        [SerializeField]
        private PhysicsCategoryTags _raycastBelongsTo;

        [SerializeField]
        private PhysicsCategoryTags _raycastCollidesWith;

        [SerializeField]
        private PhysicsCategoryTags _groundBelongsTo;

        [SerializeField]
        private MotionReplicated _motionReplicated;

        public float MotionMessageSentTimeInterval => _motionMessageSentTimeInterval;
        public FloatPackingSize FloatPackingSizeOnSerialization => _floatPackingSizeOnSerialization;
        public UnitVector3PackingSize UnitVector3PackingSizeOnSerialization => _unitVector3PackingSizeOnSerialization;
        public QuaternionPackingSize QuaternionPackingSizeOnSerialization => _quaternionPackingSizeOnSerialization;
        /// <summary>
        /// Each replication property tests one bit of the flags field, so a value of Velocity
        /// combined with Position makes UseVelocityForReplication and
        /// UseMotionPositionForReplication true while the rotation properties stay false.
        /// </summary>
        public bool UseVelocityForReplication => _motionReplicated.HasFlag(MotionReplicated.Velocity);
        public bool UseAngularVelocityForReplication => _motionReplicated.HasFlag(MotionReplicated.AngularVelocity);
        public bool UseMotionPositionForReplication => _motionReplicated.HasFlag(MotionReplicated.Position);
        public bool UseMotionRotationForReplication => _motionReplicated.HasFlag(MotionReplicated.Rotation);
        public PhysicsCategoryTags GroundBelongsTo => _groundBelongsTo;

        //DYN CONSTRAINED ENTITIES
        #region DYNAMICS_ENTITIES

        private EntityQuery _constrainedDynamicsSingletonRW;
        private EntityQuery _physicsTagsSingletonRW;

        /// <summary>
        /// Builds both queries, creates each singleton if missing and fills it; a failure to read a
        /// singleton is logged and leaves that singleton's fields untouched.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();

            World world = CommonDOTSManager.Instance.GetMainWorld();

            // Both references are filled only through the out parameters of TryGetSingletonRW
            // below.
            RefRW<ConstrainedDynamicsSingletonComponentData> singletonRW = default;
            RefRW<PhysicsTagsComponentData> singletonRW_ = default;

            // Persistent allocation keeps the queries alive across frames until OnDestroy disposes
            // them.
            _constrainedDynamicsSingletonRW = new EntityQueryBuilder(Allocator.Persistent)
                .WithAllRW<ConstrainedDynamicsSingletonComponentData>()
                .Build(world.EntityManager);

            _physicsTagsSingletonRW = new EntityQueryBuilder(Allocator.Persistent)
                .WithAllRW<PhysicsTagsComponentData>()
                .Build(world.EntityManager);

            // Creating the singleton first means the read that follows normally finds it; the else
            // branch only logs when it still cannot be read.
            DOTSSingletonHelper.GetOrCreateSingleton<ConstrainedDynamicsSingletonComponentData>(_constrainedDynamicsSingletonRW);
            if (DOTSSingletonHelper.TryGetSingletonRW<ConstrainedDynamicsSingletonComponentData>(
                _constrainedDynamicsSingletonRW, out singletonRW))
            {
                singletonRW.ValueRW.GroundColliderProportionalCorrectionCoefficient = _groundColliderProportionalCorrectionCoefficient;
                singletonRW.ValueRW.GroundColliderRaisingDamperCoefficient = _groundColliderRaisingDamperCoefficient;
            }
            else
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>(
                    $"No {nameof(ConstrainedDynamicsSingletonComponentData)} found in the world : {world.Name}");
            }

            DOTSSingletonHelper.GetOrCreateSingleton<PhysicsTagsComponentData>(_physicsTagsSingletonRW);
            if (DOTSSingletonHelper.TryGetSingletonRW<PhysicsTagsComponentData>(
                _physicsTagsSingletonRW, out singletonRW_))
            {
                singletonRW_.ValueRW.GroundBelongsTo = _groundBelongsTo;
                singletonRW_.ValueRW.DynamicsRaycastBelongsTo = _raycastBelongsTo;
                singletonRW_.ValueRW.DynamicsRaycastCollidesWith = _raycastCollidesWith;
            }
            else
            {
                IDrasarioLogger.LogError<PhysicsRuntimeTags.DynamicsLoggerTag>(
                    $"No {nameof(PhysicsTagsComponentData)} found in the world : {world.Name}");
            }
        }

        /// <summary>
        /// The queries are still needed to find the singleton entities, so they are disposed only
        /// after both entities are destroyed.
        /// </summary>
        protected override void OnDestroy()
        {
            DOTSSingletonHelper.DestroySingletonEntity<ConstrainedDynamicsSingletonComponentData>(_constrainedDynamicsSingletonRW);

            DOTSSingletonHelper.DestroySingletonEntity<PhysicsTagsComponentData>(_physicsTagsSingletonRW);

            // Disposal happens only while CommonDOTSManager has an instance and its main world is
            // not null.
            if (CommonDOTSManager.HasInstance && CommonDOTSManager.Instance.GetMainWorld() != null)
            {
                _constrainedDynamicsSingletonRW.Dispose();
                _physicsTagsSingletonRW.Dispose();
            }

            base.OnDestroy();
        }

        #endregion DYNAMICS_ENTITIES
    }
}
