/*
 * Asks the ECS physics layer to teleport an actor's dynamics entity, either to a world-space pose
 * or to a pose relative to a parent actor. It does this by adding teleport components to that
 * entity, either at once through the main world's EntityManager or later through a command buffer.
 * While the request is open it keeps the world-space target pose and velocities. LateUpdate polls
 * each frame until the entity no longer carries the teleport component, then resets that state and
 * raises TeleportationEnded. OnModuleAttached must run before any teleport call, because the world
 * is only fetched there.
 */
using Drasario.Racing.Actor;
using System;
using Unity.Entities;
using UnityEngine;

namespace Drasario.GCU3.Actor
{
    /// <summary>
    /// Concrete module that adds nothing to the base; it only forwards the dynamics accessor.
    /// </summary>
    public class TeleportDynamicsActorModule : IBaseTeleportDynamicsActorModule
    {
        public TeleportDynamicsActorModule(IDynamicsAccessor dynamicsAccessor) : base(dynamicsAccessor) { }
    }

    /// <summary>
    /// Holds all teleport state and logic; a subclass can override OnTeleportationEnded to react
    /// before or instead of the event.
    /// </summary>
    public abstract class IBaseTeleportDynamicsActorModule : ITeleportDynamicsActorModule
    {
        /// <summary>
        /// Stays true from a successful request until LateUpdate sees the teleport component gone
        /// from the entity.
        /// </summary>
        public bool IsTeleportationRunning { get { return _isTeleportationRunning; } }
        /// <summary>
        /// World-space target; for parent teleports it is derived from the parent's transform at
        /// request time, while the component itself carries the local value.
        /// </summary>
        public Vector3 TargetPosition { get { return _targetPosition; } }
        public Quaternion TargetRotation { get { return _targetRotation; } }
        public Vector3 TargetVelocity { get { return _targetVelocity; } }
        public Vector3 TargetAngularVelocity { get { return _targetAngularVelocity; } }

        /// <summary>
        /// Null until OnModuleAttached and again after Delete; every teleport and LateUpdate
        /// dereferences it.
        /// </summary>
        private World _world = null;

        private bool _isTeleportationRunning;

        private Vector3 _targetPosition = Vector3.zero;

        private Quaternion _targetRotation = Quaternion.identity;

        private Vector3 _targetVelocity = Vector3.zero;

        private Vector3 _targetAngularVelocity = Vector3.zero;

        /// <summary>
        /// Supplies the entity to teleport; LateUpdate tolerates it being null, the teleport
        /// methods do not.
        /// </summary>
        private IDynamicsAccessor _dynamicsAccessor;

        private Action<Entity> _teleportationEndedEvent;

        public IBaseTeleportDynamicsActorModule(IDynamicsAccessor dynamicsAccessor)
        {
            _dynamicsAccessor = dynamicsAccessor;
        }

        public event Action<Entity> TeleportationEnded
        {
            // Removing before adding means a handler subscribed twice is still called only once
            // per ending.
            add { _teleportationEndedEvent -= value; _teleportationEndedEvent += value; }
            remove { _teleportationEndedEvent -= value; }
        }

        /// <summary>
        /// Convenience overload that lands the body at rest, with zero linear and angular velocity.
        /// </summary>
        public void TeleportDynamicsAt(Vector3 targetPosition, Quaternion targetRotation)
        {
            TeleportDynamicsAt(targetPosition, targetRotation, Vector3.zero, Vector3.zero);
        }

        public void TeleportDynamicsAt(Vector3 targetPosition, Quaternion targetRotation, Vector3 targetVelocity, Vector3 targetAngularVelocity)
        {
            Entity dynamicsEntity = _dynamicsAccessor.EntityECS;
            EntityManager entityManager = _world.EntityManager;
            // A missing entity logs an error and returns before any state changes, so
            // IsTeleportationRunning keeps its previous value.
            if (!entityManager.Exists(dynamicsEntity))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.Vehicle>($"Could not teleport: the dynamics entity does not exist.");
                return;
            }

            _isTeleportationRunning = true;

            // Create the Entity components:
            Drasario.Physics.Dynamics.TeleportDynamicsComponentData teleportDynamicsComponentData = new Drasario.Physics.Dynamics.TeleportDynamicsComponentData
            {
                TargetPosition = targetPosition,
                TargetRotation = targetRotation,
                TargetVelocity = targetVelocity,
                TargetAngularVelocity = targetAngularVelocity
            };

            // Keep track of the target position in the management:
            _targetPosition = targetPosition;
            _targetRotation = targetRotation;
            _targetVelocity = targetVelocity;
            _targetAngularVelocity = targetAngularVelocity;

            // Clears any parent component left by an earlier parent teleport, so this target is
            // read in world space and not relative to that parent.
            entityManager.RemoveComponent<Drasario.Physics.Dynamics.TeleportDynamicsParentComponentData>(dynamicsEntity);
            entityManager.AddComponentData(dynamicsEntity, teleportDynamicsComponentData);
        }

        public void TeleportDynamicsAtParent(Drasario.Game.Actor.IActor parentActor, Vector3 targetLocalPosition, Quaternion targetLocalRotation)
        {
            TeleportDynamicsAtParent(parentActor, targetLocalPosition, targetLocalRotation, Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Immediate variant: checks that the entity exists, then adds both components through the
        /// EntityManager. Any earlier component of the same type is not removed first.
        /// </summary>
        public void TeleportDynamicsAtParent(Drasario.Game.Actor.IActor parentActor, Vector3 targetLocalPosition, Quaternion targetLocalRotation, Vector3 targetLocalVelocity, Vector3 targetLocalAngularVelocity)
        {
            Entity dynamicsEntity = _dynamicsAccessor.EntityECS;
            EntityManager entityManager = _world.EntityManager;
            if (!entityManager.Exists(dynamicsEntity))
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.Vehicle>($"Could not teleport at parent: the dynamics entity does not exist.");
                return;
            }

            BuildTeleportAtParentComponents(parentActor, targetLocalPosition, targetLocalRotation, targetLocalVelocity, targetLocalAngularVelocity,
                out Drasario.Physics.Dynamics.TeleportDynamicsComponentData teleportDynamicsComponentData,
                out Drasario.Physics.Dynamics.TeleportDynamicsParentComponentData teleportDynamicsParentComponentData);

            // Create the Entity components:
            entityManager.AddComponentData(dynamicsEntity, teleportDynamicsComponentData);
            entityManager.AddComponentData(dynamicsEntity, teleportDynamicsParentComponentData);
        }

        /// <summary>
        /// Deferred variant; zero velocities, as in the other short overloads.
        /// </summary>
        public void TeleportDynamicsAtParent(EntityCommandBuffer ecb, Drasario.Game.Actor.IActor parentActor, Vector3 targetLocalPosition, Quaternion targetLocalRotation)
        {
            TeleportDynamicsAtParent(ecb, parentActor, targetLocalPosition, targetLocalRotation, Vector3.zero, Vector3.zero);
        }

        /// <summary>
        /// Nothing is checked here; the components reach the entity only when the caller plays back
        /// the buffer. The running flag and targets are still set right away.
        /// </summary>
        public void TeleportDynamicsAtParent(EntityCommandBuffer ecb, Drasario.Game.Actor.IActor parentActor, Vector3 targetLocalPosition, Quaternion targetLocalRotation, Vector3 targetLocalVelocity, Vector3 targetLocalAngularVelocity)
        {
            BuildTeleportAtParentComponents(parentActor, targetLocalPosition, targetLocalRotation, targetLocalVelocity, targetLocalAngularVelocity,
                out Drasario.Physics.Dynamics.TeleportDynamicsComponentData teleportDynamicsComponentData,
                out Drasario.Physics.Dynamics.TeleportDynamicsParentComponentData teleportDynamicsParentComponentData);

            Unity.Entities.Entity dynamicsEntity = _dynamicsAccessor.EntityECS;

            // Create the Entity components:
            ecb.AddComponent(dynamicsEntity, teleportDynamicsComponentData);
            ecb.AddComponent(dynamicsEntity, teleportDynamicsParentComponentData);
        }

        /// <summary>
        /// Shared by both parent variants. It marks the teleport as running, builds the local-space
        /// components and stores the world-space equivalents for the getters.
        /// </summary>
        private void BuildTeleportAtParentComponents(Drasario.Game.Actor.IActor parentActor, Vector3 targetLocalPosition, Quaternion targetLocalRotation, Vector3 targetLocalVelocity, Vector3 targetLocalAngularVelocity,
            out Drasario.Physics.Dynamics.TeleportDynamicsComponentData teleportDynamicsComponentData,
            out Drasario.Physics.Dynamics.TeleportDynamicsParentComponentData teleportDynamicsCarryComponentData)
        {
            _isTeleportationRunning = true;

            // Create the Entity components:
            teleportDynamicsComponentData = new Drasario.Physics.Dynamics.TeleportDynamicsComponentData
            {
                TargetPosition = targetLocalPosition,
                TargetRotation = targetLocalRotation,
                TargetVelocity = targetLocalVelocity,
                TargetAngularVelocity = targetLocalAngularVelocity
            };

            // The parent entity is the parent actor's dynamics entity; the local target is read
            // relative to it.
            IDynamicsAccessor parentDynamicsAccessor = (IDynamicsAccessor)parentActor;
            // The cast needs the parent actor to implement IDynamicsAccessor; any other actor type
            // throws an InvalidCastException here.
            teleportDynamicsCarryComponentData = new Drasario.Physics.Dynamics.TeleportDynamicsParentComponentData()
            {
                ParentEntity = parentDynamicsAccessor.EntityECS
            };

            // Keep track of the target position in the management:
            _targetPosition = parentActor.transform.TransformPoint(targetLocalPosition);
            // The parent rotation comes first, so the local rotation is expressed in the parent's
            // frame.
            _targetRotation = parentActor.transform.rotation * targetLocalRotation;
            // Velocity of a rigid point: linear velocity plus angular velocity crossed with the
            // target's offset from the parent, plus the rotated local velocity.
            _targetVelocity = parentDynamicsAccessor.GetVelocity() + (Vector3)Unity.Mathematics.math.cross(parentDynamicsAccessor.GetAngularVelocity(), _targetPosition - parentActor.transform.position) + (Vector3)Unity.Mathematics.math.mul(parentActor.transform.rotation, targetLocalVelocity);
            // Angular velocities add directly: parent spin plus the local spin rotated into world
            // space.
            _targetAngularVelocity = parentDynamicsAccessor.GetAngularVelocity() + (Vector3)Unity.Mathematics.math.mul(parentActor.transform.rotation, targetLocalAngularVelocity);
        }

        /// <summary>
        /// Polls once per frame for the teleport to complete, and does nothing while no teleport is
        /// running.
        /// </summary>
        public void LateUpdate()
        {
            // Calculate once post simulation teleportation...
            if (!_isTeleportationRunning || _dynamicsAccessor == null)
                return;

            // Ensure may be simulation teardown...
            Unity.Entities.Entity dynamicsEntity = _dynamicsAccessor.EntityECS;
            // A null entity returns without ending the teleport, so the flag stays set and later
            // frames check again.
            if (dynamicsEntity == Unity.Entities.Entity.Null)
                return;

            // A teleport counts as done once the entity no longer has the teleport component. The
            // targets reset to zero and identity before the event fires, so handlers see idle
            // values.
            if (!_world.EntityManager.HasComponent<Drasario.Physics.Dynamics.TeleportDynamicsComponentData>(dynamicsEntity))
            {
                _isTeleportationRunning = false;
                _targetPosition = Vector3.zero;
                _targetRotation = Quaternion.identity;
                _targetVelocity = Vector3.zero;
                _targetAngularVelocity = Vector3.zero;

                OnTeleportationEnded(dynamicsEntity);
            }
        }

        protected virtual void OnTeleportationEnded(Entity dynamicsEntity)
        {
            _teleportationEndedEvent?.Invoke(dynamicsEntity);
        }

        #region IBaseActor Methods

        public void Activate() { }
        public void Deactivate() { }
        public void OnModuleAdded(Drasario.Game.Actor.IActorModule addedModule) { }
        public void OnModuleRemoved(Drasario.Game.Actor.IActorModule removedModule) { }

        public void OnModuleAttached()
        {
            // Must happen before any teleport or LateUpdate call, since those use this world.
            _world = Drasario.DOTS.CommonDOTSManager.Instance.GetMainWorld();
        }

        public void OnModuleDetached() { }

        /// <summary>
        /// Drops the world and all handlers; a later teleport needs OnModuleAttached to run again
        /// first.
        /// </summary>
        public void Delete()
        {
            _world = null;
            _teleportationEndedEvent = null;
        }

        #endregion

    }
}
