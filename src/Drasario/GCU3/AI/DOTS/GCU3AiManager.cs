/*
 * Builds and tears down the AI entities for every racer of a race in a DOTS world, and schedules
 * small jobs that change AI components on those entities. CreateAiFactory registers three builders
 * on an AiBehaviourFactory and keeps them in a list so Delete can dispose them.
 * CreateAiEntitiesForAllDynamicsInRace walks the racers module and records every creation into one
 * entity command buffer. Each public Schedule method walks the racers again and queues one job per
 * racer, whose command buffer plays back at the beginning of the fixed-step simulation group.
 * Delete completes tracked jobs before it destroys the AiOpponentData entities.
 */
using Drasario.Ai.DOTS;
using Drasario.Common;
using Drasario.Core;
using Drasario.DOTS;
using Drasario.GCU3.Ai;
using Drasario.GCU3.Ai.DOTS;
using Drasario.RacingLine.DOTS;
using System.Collections.Generic;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.GCU3.AI.DOTS
{
    using Racing = Drasario.Racing;
    public class GCU3AiManager : IAiManager
    {
        /// <summary>
        /// Builders created in CreateAiFactory, held only so Delete can dispose them; the field
        /// stays null until the factory has been created.
        /// </summary>
        private List<IAiFactoryBuilder> _factoryBuilders = null;

        /// <summary>
        /// Source of the racer list; set in the constructor and cleared in Delete. After that the
        /// Schedule methods do nothing, and CreateAiEntitiesForAllDynamicsInRace logs an error and
        /// returns.
        /// </summary>
        private Racing.Game.IRacersManagementModule _racersManagementModule = null;

        public GCU3AiManager(World world, Racing.Game.IRacersManagementModule racersManagementModule) : base(world)
        {
            _racersManagementModule = racersManagementModule;
        }

        /// <summary>
        /// Tears down in order: drops the racers module, disposes and forgets each builder,
        /// destroys the AI opponent entities, then runs the base teardown.
        /// </summary>
        public override void Delete()
        {
            _racersManagementModule = null;

            if (_factoryBuilders != null)
            {
                int factoryBuilderCount = _factoryBuilders.Count;
                for (int i = 0; i < factoryBuilderCount; i++)
                {
                    _factoryBuilders[i].Dispose();
                }
                _factoryBuilders.Clear();
                _factoryBuilders = null;
            }

            // The world may already be gone when the manager is deleted, and its EntityManager
            // could not be used then, so the entity cleanup is skipped.
            if (Factory.World != null && Factory.World.IsCreated)
            {
                var entityManager = Factory.World.EntityManager;
                // Completes every scheduled job first, so none is still running on these entities
                // when they are destroyed.
                entityManager.CompleteAllTrackedJobs();

                // Destroys every entity that has AiOpponentData; the query is created for this one
                // call and disposed right after.
                var query = entityManager.CreateEntityQuery(typeof(AiOpponentData));
                entityManager.DestroyEntity(query);
                query.Dispose();
            }

            base.Delete();
        }

        /// <summary>
        /// Registers three builders in a fixed order: the GCU3 builder, the skill builder, then the
        /// global builder. The same instances go into _factoryBuilders, sized for those three, so
        /// Delete can dispose them later.
        /// </summary>
        protected override AiBehaviourFactory CreateAiFactory(World world)
        {
            AiBehaviourFactory factory = new AiBehaviourFactory(world);

            _factoryBuilders = new List<IAiFactoryBuilder>(3);

            var aiFactoryBuilderGCU3 = new Ai.DOTS.GCU3AiBuilder(world);
            factory.AddBuilder(aiFactoryBuilderGCU3);

            _factoryBuilders.Add(aiFactoryBuilderGCU3);

            var skillBuilder = new Racing.Ai.DOTS.AiSkillFactoryBuilder();
            factory.AddBuilder(skillBuilder);

            _factoryBuilders.Add(skillBuilder);
            
            var ai_factory_global = new Ai.DOTS.GCU3AiFactoryBuilder();
            factory.AddBuilder( ai_factory_global);
            _factoryBuilders.Add(ai_factory_global);

            return factory;
        }

        protected override void CreateAiEntitiesForAllDynamicsInRace()
        {
            if (_racersManagementModule == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.AI>(GetType().Name, "_racersManagementModule is null ! This should not happened !");
                return;
            }

            // One command buffer gathers the creation of every racer and the opponent data;
            // OnEntityCommandBufferFilled runs only once, after all of them are recorded.
            var entityCommandBuffer = CreateDefaultAiFactoryEntityCommandBuffer();

            int dynamicsCount = _racersManagementModule.RacersCount;

            IDrasarioLogger.Log<GCU3Tags.AI>(GetType().Name, "racersCount: " + dynamicsCount.ToString());

            // Reserves room for the racer count up front; for example, 8 racers size the
            // containers for 8 before the loop adds any.
            SetAiContainersCapacity(dynamicsCount);
            for (int i = 0; i < dynamicsCount; ++i)
            {
                var entity = _racersManagementModule.GetRacerAtIndex(i);
                // Both ids are passed as default, so the creation parameters are derived only from
                // the racer entity.
                IAiCreationParameters creationParameters = GCU3AiBuilderHelpers.GetAiBehaviourCreationParameters(entity, default(UniqueId), default(UniqueId));

                CreateAiEntities(creationParameters, entityCommandBuffer, false);
            }

            // Called after the loop, so AiBehaviourIds and AiBehaviourIdToCreationParameters are
            // read only once every racer has gone through CreateAiEntities.
            GCU3AiBuilderHelpers.CreateAiOpponentDataEntities(Factory, entityCommandBuffer, AiBehaviourIds, AiBehaviourIdToCreationParameters, false);
            OnEntityCommandBufferFilled();
        }

        /// <summary>
        /// Queues one job per racer that sets ForceRouteChange on the RacingLineRouteStatus of the
        /// racer's dynamics entity; does nothing once the racers module has been cleared.
        /// </summary>
        public void ScheduleResetRacingLineRouteStatusJob()
        {
            if(_racersManagementModule != null)
            {
                int racersCount = _racersManagementModule.RacersCount;
                for(int i = 0; i < racersCount; i++) 
                {
                    Entity dynamicsEntity = _racersManagementModule.GetRacerAtIndex(i).VehicleActor.DynamicsModule.Dynamics.EntityECS;
                    ScheduleResetRacingLineRouteStatusJob(dynamicsEntity);
                }
            }
        }

        /// <summary>
        /// Each call creates its own buffer from the begin-fixed-step system.
        /// AddJobHandleForProducer makes that system wait for this job before it plays the buffer
        /// back.
        /// </summary>
        private void ScheduleResetRacingLineRouteStatusJob(Entity dynamicsEntity)
        {
            var ecbs = World.GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();
            var ecb = ecbs.CreateCommandBuffer();

            var job = new ResetRacingLineRouteStatusJob()
            {
                EntityCommandBuffer = ecb,
                DynamicsEntity = dynamicsEntity,
            };
            var jobHandle = job.Schedule();

            ecbs.AddJobHandleForProducer(jobHandle);
        }

        [BurstCompile]
        private struct ResetRacingLineRouteStatusJob : IJob
        {
            public EntityCommandBuffer EntityCommandBuffer;
            [ReadOnly]
            public Entity DynamicsEntity;

            public void Execute()
            {
                // SetComponent replaces the whole component, so every other RacingLineRouteStatus
                // field is written with its default value at playback.
                EntityCommandBuffer.SetComponent(DynamicsEntity, new RacingLineRouteStatus() { ForceRouteChange = true });
            }
        }

        /// <summary>
        /// Turns revving on or off for each racer's AI; a racer whose dynamics entity has no AI
        /// main entity is skipped.
        /// </summary>
        public void ScheduleEnableRevvJob(bool enable)
        {
            if(_racersManagementModule != null)
            {
                int racersCount = _racersManagementModule.RacersCount;
                for(int i = 0; i < racersCount; i++)
                {
                    Entity dynamicsEntity = _racersManagementModule.GetRacerAtIndex(i).VehicleActor.DynamicsModule.Dynamics.EntityECS;
                    Entity aiEntity = new Entity();

                    if(TryGetAiBehaviourMainEntityFromDynamicsEntity(dynamicsEntity, out aiEntity))
                    {
                        ScheduleEnableRevvJob(aiEntity, enable);
                    }
                }
            }
        }

        private void ScheduleEnableRevvJob(Entity aiEntity, bool enable)
        {
            var beginFixedStepSimulationEntityCommandBufferSystem = World.GetExistingSystemManaged<BeginFixedStepSimulationEntityCommandBufferSystem>();
            var entityManager = World.EntityManager;
            var entityCommandBuffer = beginFixedStepSimulationEntityCommandBufferSystem.CreateCommandBuffer();
            
            // The component is read here on the main thread and copied into the job, because the
            // job has no EntityManager. At playback the job writes this copy back with only enable
            // changed.
            AiRevvComponentData aiRevvComponentData = entityManager.GetComponentData<AiRevvComponentData>(aiEntity);

            var job = new EnableRevvComponentsJob()
            {
                EntityCommandBuffer = entityCommandBuffer,
                AiRevvComponentData = aiRevvComponentData,
                Enable = enable,
                AiEntity = aiEntity
            };
            
            var jobHandle = job.Schedule();
            beginFixedStepSimulationEntityCommandBufferSystem.AddJobHandleForProducer(jobHandle);
        }

        [BurstCompile]
        private struct EnableRevvComponentsJob : IJob
        {

            public EntityCommandBuffer EntityCommandBuffer;
            public AiRevvComponentData AiRevvComponentData;
            public bool Enable;

            [ReadOnly]
            public Entity AiEntity;

            public void Execute()
            {
                // Changes only the job's copy; the entity itself is updated when the command
                // buffer plays back.
                AiRevvComponentData.enable = Enable;
                EntityCommandBuffer.SetComponent<AiRevvComponentData>(AiEntity, AiRevvComponentData);
            }
        }
    }
}
