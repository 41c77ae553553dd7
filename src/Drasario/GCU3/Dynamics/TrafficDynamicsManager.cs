/*
 * Serialized settings for setting up the physics of traffic vehicles, exposed through read-only
 * properties and holding no logic. Two name lists pick which mesh renderers count as body parts
 * when colliders are generated and which are left out. Physics category tags set the collision
 * filter of the body collider, the categories ignored at spawn, and the filter of a separate
 * grazing trigger. The remaining settings give friction and restitution materials, a toggle for
 * collision events per entity pair, and a collider inertia scale. The inline values are defaults
 * that serialized data can replace.
 */
using Drasario.Common;
using Drasario.Physics;
using Drasario.Serialization;
using Unity.Physics;
using Unity.Physics.Authoring;
using UnityEngine;

namespace Drasario
{
    namespace GCU3
    {
        namespace Dynamics
        {
            public sealed class TrafficDynamicsManager : IGenericManager<TrafficDynamicsManager>
            {
                #region Body Mesh Renderers
                /// <summary>
                /// Default renderer names that are treated as vehicle body parts for collider
                /// generation.
                /// </summary>
                [SerializeField]
                [Header("Collider Generation")]
                private string[] _bodyMeshRendererNames =
                {
                    "FrontBumper",
                    "RearBumper",
                    "Body",
                    "Roof",
                    "SideSkirtStatic",
                    "Frame_RES"
                };

                /// <summary>
                /// Default renderer names that are kept out of collider generation.
                /// </summary>
                [SerializeField]
                private string[] _bodyMeshRendererNamesToExclude =
                {
                    "Neon",
                    "Details",
                    "Mirror",
                    "Interior",
                    "NumberPlate",
                    "SideSkirt_"
                };

                public string[] BodyMeshRendererNames => _bodyMeshRendererNames;
                public string[] BodyMeshRendererNamesToExclude => _bodyMeshRendererNamesToExclude;
                #endregion

                #region Vehicle Bodies
                /// <summary>
                /// In Unity Physics two bodies collide only when each one's BelongsTo shares a
                /// category with the other's CollidesWith.
                /// </summary>
                [SerializeField]
                [Header("Collider")]
                private PhysicsCategoryTags _trafficCarBelongsTo;

                [SerializeField]
                private PhysicsCategoryTags _trafficCarCollidesWith;

                /// <summary>
                /// Categories whose collisions are ignored when a traffic car spawns.
                /// </summary>
                [SerializeField]
                private PhysicsCategoryTags _trafficCarIgnoreCollisionOnSpawn;

                /// <summary>
                /// When GeometricMean is the policy used, a value of 0 makes combined friction zero
                /// for any partner: sqrt(0 × 0.8) = 0.
                /// </summary>
                [SerializeField]
                private PhysicsMaterialCoefficient _vehiclePhysicsFriction = new PhysicsMaterialCoefficient()
                {
                    Value = 0f,
                    CombineMode = Unity.Physics.Material.CombinePolicy.GeometricMean
                };

                /// <summary>
                /// Under Maximum, a value of 0 lets the other surface's restitution decide, since
                /// max(0, r) = r.
                /// </summary>
                [SerializeField]
                private PhysicsMaterialCoefficient _vehiclePhysicsRestitution = new PhysicsMaterialCoefficient()
                {
                    Value = 0f,
                    CombineMode = Unity.Physics.Material.CombinePolicy.Maximum
                };

                [SerializeField]
                private bool _isCollisionEventPerEntityPairActivated;

                public PhysicsCategoryTags TrafficCarBelongsTo => _trafficCarBelongsTo;
                public PhysicsCategoryTags TrafficCarCollidesWith => _trafficCarCollidesWith;
                public PhysicsCategoryTags TrafficCarIgnoreCollisionOnSpawn => _trafficCarIgnoreCollisionOnSpawn;
                public PhysicsMaterialCoefficient VehiclePhysicsFriction => _vehiclePhysicsFriction;
                public PhysicsMaterialCoefficient VehiclePhysicsRestitution => _vehiclePhysicsRestitution;
                public bool IsCollisionEventPerEntityPairActivated => _isCollisionEventPerEntityPairActivated;
                #endregion

                #region Grazing
                /// <summary>
                /// The grazing trigger has its own filter, separate from the body collider's
                /// filter.
                /// </summary>
                [SerializeField]
                [Header("Grazing Trigger")]
                private PhysicsCategoryTags _trafficCarGrazingTriggerBelongsTo;

                [SerializeField]
                private PhysicsCategoryTags _trafficCarGrazingTriggerCollidesWith;

                public PhysicsCategoryTags TrafficCarGrazingTriggerBelongsTo => _trafficCarGrazingTriggerBelongsTo;
                public PhysicsCategoryTags TrafficCarGrazingTriggerCollidesWith => _trafficCarGrazingTriggerCollidesWith;
                #endregion

                #region Collider Inertia Scales
                /// <summary>
                /// Defaults to a scale of 1 on every axis.
                /// </summary>
                [SerializeField] private Vector3 _colliderInertiaScale = Vector3.one;
                public Vector3 ColliderInertiaScale => _colliderInertiaScale;
                #endregion
            }
        }
    }
}
