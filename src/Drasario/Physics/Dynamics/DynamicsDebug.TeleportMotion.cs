/*
 * Holds editable teleport values (position, rotation, linear and angular velocity) on a GameObject
 * and records which ECS entity they belong to. Two places write the entity handle: OnEnable copies
 * it from a Dynamics component on the same GameObject, and Convert overwrites it with the
 * converted entity, so whichever runs last decides it.
 */
using Drasario.Common;
using System;
using System.CodeDom.Compiler;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Unity.Entities.Serialization;
using Unity.Transforms;

namespace Drasario.Physics.Dynamics
{
    [Serializable]
    [DisallowMultipleComponent]
    [UseVisualElements]
    public sealed class TeleportDynamicsDebugAuthoring : MonoBehaviour, IConvertGameObjectToEntity
    {
        [SerializeField] private Vector3 _teleportPosition;
        [SerializeField] private Vector3 _teleportRotation;
        [SerializeField] private Vector3 _teleportLinearVelocity;
        [SerializeField] private Vector3 _teleportAngularVelocity;
        /// <summary>
        /// Stays default(Entity) until OnEnable finds a Dynamics component or Convert runs, and
        /// callers can only read it through DynamicsEntity.
        /// </summary>
        private Entity _dynamicsEntity;
        public Vector3 TeleportPosition { get => _teleportPosition; set => _teleportPosition = value; }
        public Vector3 TeleportRotation { get => _teleportRotation; set => _teleportRotation = value; }
        public Vector3 TeleportLinearVelocity { get => _teleportLinearVelocity; set => _teleportLinearVelocity = value; }
        public Vector3 TeleportAngularVelocity { get => _teleportAngularVelocity; set => _teleportAngularVelocity = value; }
        public Entity DynamicsEntity { get => _dynamicsEntity; }
        public void OnEnable()
        {
            // Without a Dynamics component, the previously stored entity is kept unchanged.
            if(gameObject.TryGetComponent(out Dynamics d))
            {
                _dynamicsEntity = d.EntityECS;
            }
        }
        public void Convert(Entity entity, EntityManager entityManager)
        {
            // Replaces any value set earlier by OnEnable.
            _dynamicsEntity = entity;
        }
    }
}
