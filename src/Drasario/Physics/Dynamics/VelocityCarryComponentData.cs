/*
 * Holds a per-entity NativeVelocityCarry, plus an authoring MonoBehaviour that puts a
 * VelocityCarryZoneComponentData on its entity. Inspector values are kept in km/h and degrees per
 * second and converted with Constants.KmphToMps and Constants.DegToRad. The component is added by
 * both the IConvertGameObjectToEntity Convert method and a nested Baker, and the two write the
 * same fields with the same conversions, so a change to one must be repeated in the other.
 */
using System;
using Drasario.Common;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Physics.Dynamics
{
    public struct VelocityCarryComponentData : IComponentData, IQueryTypeParameter
    {
        public NativeVelocityCarry NativeVelocityCarry;

        /// <summary>
        /// Forwards to NativeVelocityCarry.Init, which sets up the wrapped value.
        /// </summary>
        public void Init()
        {
            NativeVelocityCarry.Init();
        }
    }

    public class VelocityCarryZoneComponentDataAuthoring : MonoBehaviour, IConvertGameObjectToEntity
    {
        [SerializeField]
        bool _applyIfOnlyTouchingGround;

        [SerializeField, Tooltip("True if the CarryColliderComponentData shall transfer its velocities, false otherwise")]
        bool _areCarrierVelocitiesUsed;

        [SerializeField, Tooltip("True if the velocities are given locally, false if the velocities are given globally")]
        bool _areVelocitiesGivenLocally = false;

        /// <summary>
        /// Authored in km/h and degrees per second, and converted only when the component is
        /// created.
        /// </summary>
        [SerializeField]
        Vector3 _extraLinearVelocityInKmph = Vector3.zero;
        [SerializeField]
        Vector3 _extraAngularVelocityInDegps = Vector3.zero;

        /// <summary>
        /// Returns the raw km/h value, not the converted one stored on the entity.
        /// </summary>
        public Vector3 ExtraLinearVelocityInKmph => _extraLinearVelocityInKmph;

        /// <summary>
        /// Conversion path for IConvertGameObjectToEntity; it computes the same values as the Baker
        /// below.
        /// </summary>
        public void Convert(Entity entity, EntityManager entityManager)
        {
            entityManager.AddComponentData(entity, new VelocityCarryZoneComponentData
            {
                ApplyIfOnlyTouchingGround = _applyIfOnlyTouchingGround,
                AreCarrierVelocitiesUsed = _areCarrierVelocitiesUsed,
                AreVelocitiesGivenLocally = _areVelocitiesGivenLocally,
                ExtraLinearVelocity = _extraLinearVelocityInKmph * Constants.KmphToMps,
                ExtraAngularVelocity = _extraAngularVelocityInDegps * Constants.DegToRad,
            });
        }

        class VelocityCarryZoneComponentDataAuthoringBaker : Baker<VelocityCarryZoneComponentDataAuthoring>
        {
            public override void Bake(VelocityCarryZoneComponentDataAuthoring authoring)
            {
                // Dynamic transform usage gives the entity movable transform components.
                var entity = GetEntity(TransformUsageFlags.Dynamic);
                AddComponent(entity, new VelocityCarryZoneComponentData
                {
                    ApplyIfOnlyTouchingGround = authoring._applyIfOnlyTouchingGround,
                    AreCarrierVelocitiesUsed = authoring._areCarrierVelocitiesUsed,
                    AreVelocitiesGivenLocally = authoring._areVelocitiesGivenLocally,
                    ExtraLinearVelocity = authoring._extraLinearVelocityInKmph * Constants.KmphToMps,
                    ExtraAngularVelocity = authoring._extraAngularVelocityInDegps * Constants.DegToRad,
                });
            }
        }
    }
}
