/*
 * Adds components to a newly built AI entity through an EntityCommandBuffer, choosing them by
 * which provider interfaces the creation parameters implement. Each interface check is
 * independent, so one parameters object can contribute behaviour, motion, settings, heatmap, path
 * and racing-line components in that order, and one that implements none adds nothing. Nothing is
 * written to the world directly; the buffer's owner plays the commands back. Dispose removes the
 * heatmap identity entities from the world before handing over to the base class.
 */
using Drasario.Ai.DOTS;
using Drasario.Racing.Ai.DOTS;
using Drasario.RacingLine.DOTS;
using Unity.Entities;

namespace Drasario.GCU3.Ai.DOTS
{
	public class OpponentAiFactoryBuilder : IAiFactoryBuilder
	{
		// Members
		private World _world;
			
		public OpponentAiFactoryBuilder(World world)
		{
			_world = world;
		}

		public override void Dispose()
		{
			// The world may already be torn down when the builder is disposed, so entity cleanup
			// is skipped and only the base dispose runs.
			if ( _world != null && _world.IsCreated )
			{
				EntityManager entityManager = _world.EntityManager;
				// Finishes every scheduled job before the structural change of destroying entities
				// below.
				entityManager.CompleteAllTrackedJobs();

				EntityQuery heatmapIdentityQuery = entityManager.CreateEntityQuery(typeof(HeatmapIdentity));
				// Destroys every HeatmapIdentity entity in the world, not only those added through
				// this builder.
				entityManager.DestroyEntity(heatmapIdentityQuery);
				// The query was created here, so it is disposed here.
				heatmapIdentityQuery.Dispose();
			}

			base.Dispose();
		}

		public override void Build(EntityCommandBuffer entityCommandBuffer, IAiCreationParameters creationParameters, in BuiltAiInfo builtAiInfo)
		{
			if ( creationParameters is IAiBehaviourCreationParametersProvider aiBehaviourCreationParametersProvider )
			{
				AiBehaviourCreationParameters behaviourCreationParameters = aiBehaviourCreationParametersProvider.BehaviourCreationParameters;
				GCU3AiBuilderHelpers.AddAiBehaviourComponents(entityCommandBuffer, builtAiInfo.AiEntity, behaviourCreationParameters, true);
				
				// The opponent tag is added only when behaviour parameters are present; other
				// provider groups alone never tag the entity.
				entityCommandBuffer.AddComponent<OpponentAiTag>(builtAiInfo.AiEntity);
			}

			if ( creationParameters is IAiMotionCreationParametersProvider aiMotionCreationParametersProvider )
			{
				MotionCreationParameters motionCreationParameters = aiMotionCreationParametersProvider.MotionCreationParameters;
				GCU3AiBuilderHelpers.AddMotionComponents(entityCommandBuffer, builtAiInfo.AiEntity, motionCreationParameters);
			}

			if ( creationParameters is IAiSettingsCreationParametersProvider aiSettingsCreationParametersProvider )
			{
				AiSettingsCreationParameters settingsCreationParameters = aiSettingsCreationParametersProvider.SettingsCreationParameters;
				// The settings parameters drive both settings and heatmap components, and both
				// helpers take the whole builtAiInfo rather than just the AI entity.
				GCU3AiBuilderHelpers.AddAiSettingsComponents(entityCommandBuffer, builtAiInfo, settingsCreationParameters);
				GCU3AiBuilderHelpers.AddHeatmapComponents(entityCommandBuffer, builtAiInfo, settingsCreationParameters);
			}

			if ( creationParameters is IPathCreationParametersProvider pathCreationParametersProvider )
			{
				PathCreationParameters pathCreationParameters = pathCreationParametersProvider.PathCreationParameters;				
				GCU3AiBuilderHelpers.AddPathComponents(entityCommandBuffer, builtAiInfo.AiEntity, pathCreationParameters, false);
			}

			if (creationParameters is IRacingLineCreationParametersProvider racingLineCreationParametersProvider)
			{
				RacingLineCreationParameters racingLineCreationParameters = racingLineCreationParametersProvider.RacingLineCreationParameters;
				GCU3AiBuilderHelpers.AddRacingLineComponents(entityCommandBuffer, builtAiInfo, racingLineCreationParameters);
			}
		}
	}
}
