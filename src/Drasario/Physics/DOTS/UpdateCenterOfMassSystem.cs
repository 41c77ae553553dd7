/*
 * Replaces a body's mass distribution with a custom one when its authoring data asks for it, and
 * rebuilds PhysicsMass from the collider's mass properties. It runs first in Jacobian creation and
 * before UpdateCollisionsRejectionFilterSystem, so those later steps see the adjusted mass. The
 * query includes prefabs and disabled entities, so their PhysicsMass is updated as well. Bodies
 * without the override flag keep their PhysicsMass unchanged.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;

namespace Drasario.Physics.DOTS
{
    [BurstCompile]
    [UpdateInGroup(typeof(PhysicsCreateJacobiansGroup), OrderFirst = true)]
    [UpdateBefore(typeof(UpdateCollisionsRejectionFilterSystem))]
    public partial struct UpdateCenterOfMassSystem : ISystem
    {
        private EntityQuery _updateCenterOfMassQuery;

        public void OnCreate(ref SystemState state)
        {
            _updateCenterOfMassQuery = state.GetEntityQuery(new EntityQueryDesc[]
            {
                new EntityQueryDesc
                {
                    All = new ComponentType[]
                    {
                        ComponentType.ReadWrite<PhysicsMass>(), 
                        ComponentType.ReadOnly<Unity.Physics.Authoring.PhysicsBodyAuthoringData>(), 
                        ComponentType.ReadOnly<PhysicsCollider>()
                    },
                    Options = EntityQueryOptions.IncludePrefab | EntityQueryOptions.IncludeDisabledEntities
                }
            });
            state.RequireForUpdate(_updateCenterOfMassQuery);
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Schedule runs the job on a single worker, not across chunks in parallel.
            state.Dependency = new UpdateCenterOfMassJob().Schedule(_updateCenterOfMassQuery, state.Dependency);
        }
        
        [BurstCompile]
        private partial struct UpdateCenterOfMassJob : IJobEntity
        {
            [BurstCompile]
            public void Execute(ref PhysicsMass physicsMass, [ReadOnly] in Unity.Physics.Authoring.PhysicsBodyAuthoringData physicsBodyAuthoringData, [ReadOnly] in PhysicsCollider physicsCollider)
            {
                var massProperties = physicsCollider.MassProperties;
                if (physicsBodyAuthoringData.OverrideDefaultMassDistribution)
                {
                    // The angular expansion factor grows by the distance the center moves; for
                    // example, moving it from (0,0,0) to (0,1,0) adds 1.
                    massProperties.AngularExpansionFactor +=
                        math.length(massProperties.MassDistribution.Transform.pos -
                                    physicsBodyAuthoringData.CustomMassDistribution.Transform.pos);
                    massProperties.MassDistribution = physicsBodyAuthoringData.CustomMassDistribution;
                    // Dynamic bodies take the authored Mass, while kinematic bodies are built from
                    // the mass properties alone.
                    physicsMass = physicsBodyAuthoringData.IsDynamic
                        ? PhysicsMass.CreateDynamic(massProperties, physicsBodyAuthoringData.Mass)
                        : PhysicsMass.CreateKinematic(massProperties);
                }
            }
        }
    }
}
