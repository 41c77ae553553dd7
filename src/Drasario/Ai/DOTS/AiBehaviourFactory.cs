/*
 * Creates AI behaviour entities in a Unity Entities world by recording them into an
 * EntityCommandBuffer, then passes each new entity to registered builders that add further data.
 * Callers take an id from TryGetNextBehaviourId and pass it to
 * CreateAiBehaviourEntitiesFromDynamics. That method builds the base entity from a cached
 * archetype, fills in ids, linked entities and a collider-derived bound, then runs each builder in
 * the order it was added. Dispose destroys every entity carrying AiBehaviourIdContainer, disposes
 * the builders and drops the world, while the finalizer only releases the stored query.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.DOTS;
using Unity.Entities;
using Unity.Physics;

namespace Drasario.Ai.DOTS
{
    public class AiBehaviourFactory : IDisposable
    {
        private World _world;
        
        private List<IAiFactoryBuilder> _builders;

        private EntityQuery _aiBehavioursQuery;

        /// <summary>
        /// Starts at zero and rises by one for each issued id; TryGetNextBehaviourId stops issuing
        /// ids once it equals AiBehaviourId.NULL.value.
        /// </summary>
        private ushort _nextAiBehaviourId;

        /// <summary>
        /// Left at its default, invalid value until the first entity is created, then built once
        /// and reused.
        /// </summary>
        private EntityArchetype _aiBaseEntityArchetype;

        public World World => _world;

        public AiBehaviourFactory(World world)
        {
            _world = world;

            _builders = new List<IAiFactoryBuilder>();
        }

        /// <summary>
        /// Releases only the stored query, and only while the world exists and the query is still
        /// valid; entities and builders are left to Dispose.
        /// </summary>
        ~AiBehaviourFactory()
        {
            if (_world != null && _world.IsCreated)
            {
                if (_world.EntityManager.IsQueryValid(_aiBehavioursQuery))
                {
                    _aiBehavioursQuery.Dispose();
                }
            }
        }

        /// <summary>
        /// Entities must be destroyed before _world is cleared, because DestroyAllAiEntities does
        /// nothing once the world is null. After this call _builders is null, so AddBuilder or
        /// creating more entities would throw.
        /// </summary>
        public void Dispose()
        {
            DestroyAllAiEntities();
            
            _world = null;

            int i = 0;
            int buildersCount = _builders.Count;
            for (; i < buildersCount; ++i)
            {
                _builders[i].Dispose();
            }
            
            _builders.Clear();
            _builders = null;
        }

        private void DestroyAllAiEntities()
        {
            if (_world != null && _world.IsCreated)
            {
                EntityManager entityManager = _world.EntityManager;
                
                // Destroying entities is a structural change, so scheduled jobs are finished
                // first.
                entityManager.CompleteAllTrackedJobs();

                if (entityManager.IsQueryValid(_aiBehavioursQuery))
                {
                    _aiBehavioursQuery.Dispose();
                }
                
                // The query is recreated here rather than reused, and it stays stored so the
                // finalizer can release it later.
                _aiBehavioursQuery = entityManager.CreateEntityQuery(typeof(AiBehaviourIdContainer));

                entityManager.DestroyEntity(_aiBehavioursQuery);
            }
        }

        /// <summary>
        /// AiBehavioursEntityCommandBufferSystem must already exist in the world; commands in the
        /// returned buffer take effect when that system plays them back.
        /// </summary>
        public EntityCommandBuffer CreateDefaultEntityCommandBuffer()
        {
            return _world.GetExistingSystemManaged<AiBehavioursEntityCommandBufferSystem>().CreateCommandBuffer();
        }

        /// <summary>
        /// Example: with the counter at 5 this outputs id 5, moves the counter to 6 and returns
        /// true. At the NULL value it logs an error, outputs the NULL id and does not advance the
        /// counter, so every later call fails too.
        /// </summary>
        public bool TryGetNextBehaviourId(out AiBehaviourId aiBehaviourId)
        {
            if (_nextAiBehaviourId == AiBehaviourId.NULL.value)
            {
                IDrasarioLogger.LogError<AiLoggerTag.FactoryTag>("This is the last behaviour id available!");

                aiBehaviourId = new AiBehaviourId(_nextAiBehaviourId);

                return false;
            }

            aiBehaviourId = new AiBehaviourId(_nextAiBehaviourId);
            _nextAiBehaviourId++;

            return true;
        }

        public Entity CreateAiDynamicsEntityFromDynamics(Entity dynamicsEntity, Entity racingLineEntity, EntityCommandBuffer entityCommandBuffer, 
            AiBehaviourId aiBehaviourId, string typeName)
        {
            // Built through the overridable CreateAiBehaviourBaseEntityArchetype on first use.
            if (!_aiBaseEntityArchetype.Valid)
            {
                _aiBaseEntityArchetype = CreateAiBehaviourBaseEntityArchetype(_world.EntityManager);
            }
            
            EntityManager entityManager = World.EntityManager;
            // The returned entity is a deferred one, usable only through this buffer until
            // playback.
            Entity entity = entityCommandBuffer.CreateEntity(_aiBaseEntityArchetype);

            entityCommandBuffer.SetComponent(entity, new AiBehaviourIdContainer
            {
                id = aiBehaviourId
            });

            entityCommandBuffer.SetComponent(entity, new AiBehaviourDynamicsEntity
            {
                value = dynamicsEntity
            });
            
            entityCommandBuffer.SetComponent(entity, new AiBehaviourRacingLineEntity()
            {
                value = racingLineEntity
            });

            // Stays AiBound.NULL unless the dynamics entity has a valid collider with a created
            // blob. The collider is read from the EntityManager now, not at playback.
            AiBound bound = AiBound.NULL;

            if (entityManager.HasComponent<PhysicsCollider>(dynamicsEntity))
            {
                var collider = entityManager.GetComponentData<PhysicsCollider>(dynamicsEntity);
                
                if (collider.IsValid)
                {
                    var blobAssetReference = collider.Value;
                    if (blobAssetReference.IsCreated)
                    {
                        ref Collider ref_Collider = ref blobAssetReference.Value;
                        // No transform is passed, so the AABB is in the collider's own space.
                        bound.value = ref_Collider.CalculateAabb();
                    }
                }
            }
            
            entityCommandBuffer.SetComponent(entity, bound);
            
            return entity;
        }

        /// <summary>
        /// Builders get the same buffer and the deferred entity in BuiltAiInfo, so they must add
        /// their components through that buffer.
        /// </summary>
        public void CreateAiBehaviourEntitiesFromDynamics(IAiCreationParameters aiCreationParameters, EntityCommandBuffer entityCommandBuffer, 
            AiBehaviourId aiBehaviourId)
        {
            Entity aiEntity = CreateAiDynamicsEntityFromDynamics(aiCreationParameters.DynamicsEntity, aiCreationParameters.RacingLineEntity, entityCommandBuffer, 
                                aiBehaviourId, aiCreationParameters.Name);

            var builtAiInfo = new BuiltAiInfo()
            {
                AiEntity = aiEntity,
                DynamicsEntity = aiCreationParameters.DynamicsEntity,
                BehaviourId = aiBehaviourId
            };
            
            int i = 0;
            int buildersCount = _builders.Count;
            for (; i < buildersCount; ++i)
            {
                _builders[i].Build(entityCommandBuffer, aiCreationParameters, builtAiInfo);
            }
        }

        /// <summary>
        /// The SetComponent calls above need each of these types on the archetype; ActivateTag,
        /// AiLocalToWorld and AiMotion keep their default values.
        /// </summary>
        protected virtual EntityArchetype CreateAiBehaviourBaseEntityArchetype(EntityManager entityManager)
        {
            return entityManager.CreateArchetype(
                typeof(ActivateTag),
                typeof(AiBehaviourIdContainer),
                typeof(AiBehaviourDynamicsEntity),
                typeof(AiBehaviourRacingLineEntity),
                typeof(AiLocalToWorld),
                typeof(AiMotion),
                typeof(AiBound));
        }

        /// <summary>
        /// A builder runs only for entities created after it is added, and the factory disposes it
        /// in Dispose.
        /// </summary>
        public void AddBuilder(IAiFactoryBuilder aiFactoryBuilder)
        {
            _builders.Add(aiFactoryBuilder);
        }
    }
}
