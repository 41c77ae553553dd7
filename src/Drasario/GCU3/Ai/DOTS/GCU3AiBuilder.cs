/*
 * Adds the ECS components for one AI entity, and removes the heatmap entities when it is torn
 * down. Build records every change on the supplied EntityCommandBuffer, so nothing reaches the
 * entity until that buffer is played back. Each parameter interface that the creation object
 * implements enables one group of helper calls, and a braking target component is added in every
 * case. Dispose instead works directly on the stored world's EntityManager: it finishes tracked
 * jobs before destroying every entity that has HeatmapIdentity.
 */
using Drasario.Ai.DOTS;
using Drasario.Racing.Ai.DOTS;
using Unity.Entities;

namespace Drasario.GCU3.Ai.DOTS
{
    public class GCU3AiBuilder : IAiFactoryBuilder
    {
        /// <summary>
        /// World whose EntityManager Dispose uses; if it is null or already destroyed, Dispose
        /// skips the cleanup.
        /// </summary>
        private World              _world;

        public GCU3AiBuilder(World world)
        {
            _world = world;
        }

        public override void Dispose()
        {
            if (_world != null && _world.IsCreated)
            {
                var entityManager = _world.EntityManager;
                
                // Scheduled jobs are finished first so that none is still reading or writing these
                // entities when they are destroyed.
                entityManager.CompleteAllTrackedJobs();
                
                // The query exists only for this bulk destroy and is disposed straight after; it
                // matches every HeatmapIdentity entity in the world, not only the ones this
                // builder added.
                var destroyHeatmapIdentityEntityQuery = entityManager.CreateEntityQuery(ComponentType.ReadWrite<HeatmapIdentity>());
                entityManager.DestroyEntity(destroyHeatmapIdentityEntityQuery);

                destroyHeatmapIdentityEntityQuery.Dispose();
            }

            base.Dispose();
        }

        /// <summary>
        /// The checks are independent: a creation object may enable any mix of groups, and one that
        /// implements none still gets the braking component below.
        /// </summary>
        public override void Build(EntityCommandBuffer            entityCommandBuffer,
                                   IAiCreationParameters          creationParameters,
                                   in  BuiltAiInfo                builtAiInfo)
        {
            if (creationParameters is IAiBehaviourCreationParametersProvider aiBehaviourCreationParametersProvider)
            {
                var aiBehaviourCreationParameters = aiBehaviourCreationParametersProvider.BehaviourCreationParameters;
                GCU3AiBuilderHelpers.AddAiBehaviourComponents(entityCommandBuffer, builtAiInfo.AiEntity, in aiBehaviourCreationParameters, false);
            }

            if (creationParameters is IAiMotionCreationParametersProvider aiMotionCreationParametersProvider)
            {
                var motionCreationParameters = aiMotionCreationParametersProvider.MotionCreationParameters;
                GCU3AiBuilderHelpers.AddMotionComponents(entityCommandBuffer, builtAiInfo.AiEntity, in motionCreationParameters);
            }
            
            if (creationParameters is IAiSettingsCreationParametersProvider aiSettingsCreationParametersProvider)
            {
                var aiSettingsCreationParameters = aiSettingsCreationParametersProvider.SettingsCreationParameters;
                // Settings parameters drive two groups, settings and then heatmap, and both
                // receive the full BuiltAiInfo rather than only the entity.
                GCU3AiBuilderHelpers.AddAiSettingsComponents(entityCommandBuffer, in builtAiInfo, in aiSettingsCreationParameters);
                GCU3AiBuilderHelpers.AddHeatmapComponents(entityCommandBuffer, in builtAiInfo, in aiSettingsCreationParameters);
            }
            
            if (creationParameters is IPathCreationParametersProvider pathCreationParametersProvider)
            {
                var pathCreationParameters = pathCreationParametersProvider.PathCreationParameters;
                GCU3AiBuilderHelpers.AddPathComponents(entityCommandBuffer, builtAiInfo.AiEntity, in pathCreationParameters, true);
            }
            
            if (creationParameters is IRacingLineCreationParametersProvider racingLineCreationParametersProvider)
            {
                var racingLineCreationParameters = racingLineCreationParametersProvider.RacingLineCreationParameters;
                GCU3AiBuilderHelpers.AddRacingLineComponents(entityCommandBuffer, in builtAiInfo, in racingLineCreationParameters);
            }

            AddBrakingDataComponents(entityCommandBuffer, in builtAiInfo);
        }

        /// <summary>
        /// Adds a default-valued BrakingPointVelocityTargetData, which, like every other change
        /// here, is only recorded on the buffer.
        /// </summary>
        private void AddBrakingDataComponents(EntityCommandBuffer            entityCommandBuffer, in BuiltAiInfo builtAiInfo)
        {
            var aiEntity = builtAiInfo.AiEntity;
            entityCommandBuffer.AddComponent(aiEntity, new BrakingPointVelocityTargetData());
        }
    }
}
