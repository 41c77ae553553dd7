/*
 * Adds traffic-AI components to a newly built AI entity through an EntityCommandBuffer, so the
 * entity only changes when that buffer plays back. Build acts only when the creation parameters
 * implement ITrafficIAiBehaviourCreationParametersProvider; any other parameter type leaves the
 * entity untouched. It first adds lane, speed, steering and tag components. It then adds
 * racing-line state whose route ids start at RacingLineRouteId.NULL, a preferred-route buffer
 * listing every route of the scene's racing line, and the path-parameters blob when one is
 * registered under the configured id.
 */
using Drasario.Ai.DOTS;
using Drasario.Core.DOTS;
using Drasario.GCU3.Ai.DOTS;
using Drasario.RacingLine.DOTS;
using Unity.Entities;

namespace Drasario.Racing.Ai.DOTS
{
    public sealed class TrafficAiFactoryBuilder : IAiFactoryBuilder
    {
        private World _world;

        public TrafficAiFactoryBuilder(World world)
        {
            _world = world;
        }

        public override void Build(EntityCommandBuffer entityCommandBuffer, IAiCreationParameters creationParameters,
            in BuiltAiInfo builtAiInfo)
        {
            if (creationParameters is ITrafficIAiBehaviourCreationParametersProvider racingLineIAiBehaviourCreationParameters)
            {
                var trafficAiCreationParameters = racingLineIAiBehaviourCreationParameters.TrafficAiCreationParameters;
                AddAiBehaviourComponents(entityCommandBuffer, in builtAiInfo.AiEntity,
                    in trafficAiCreationParameters);

                AddRacingLineComponents(entityCommandBuffer, in builtAiInfo, in trafficAiCreationParameters);
            }
        }

        private void AddAiBehaviourComponents(EntityCommandBuffer entityCommandBuffer,
            in Entity aiEntity, in Drasario.GCU3.Ai.TrafficAiCreationParameters creationParameters)
        {
            // Lane data starts with 0 and with the configured maximum lane count converted to
            // uint.
            entityCommandBuffer.AddComponent<AiLaneComponentData>(aiEntity, new AiLaneComponentData(0,
                (uint) creationParameters.MaxLaneCount));
            // The route transition starts as NULL and the target lane velocity starts at 0.
            entityCommandBuffer.AddComponent<TrafficAiRouteTransition>(aiEntity, TrafficAiRouteTransition.NULL);
            entityCommandBuffer.AddComponent<AiLaneTargetVelocity>(aiEntity, new AiLaneTargetVelocity(0.0f));
            entityCommandBuffer.AddComponent<AiFollowSpeedComponentData>(aiEntity, new AiFollowSpeedComponentData(true));

            entityCommandBuffer.AddComponent<Drasario.GCU3.Ai.TrafficAiTag>(aiEntity);
            entityCommandBuffer.AddComponent<SteeringTargetData>(aiEntity);
            entityCommandBuffer.AddComponent<AiSteeringPosition>(aiEntity);
        }

        private void AddRacingLineComponents(EntityCommandBuffer entityCommandBuffer, in BuiltAiInfo builtAiInfo,
            in Drasario.GCU3.Ai.TrafficAiCreationParameters settingsParameters)
        {
            var blobAssetManager = BlobAssetManager.Instance;
            // Despite its name, this is the AI entity from builtAiInfo.
            Entity playerEntity = builtAiInfo.AiEntity;

            // RacingLineRoute related For Entity
            entityCommandBuffer.AddBuffer<RacingLinePathNodeData>(playerEntity);
            entityCommandBuffer.AddComponent<AiRacingLineRegistration>(playerEntity);
            entityCommandBuffer.AddComponent<AiRacingLineTraveledDistance>(playerEntity);
            entityCommandBuffer.AddComponent<AiRacingLineContainer>(playerEntity);
            // Previous and current routes both start as NULL, like the target route in
            // TrafficAiRouteSelection below.
            entityCommandBuffer.AddComponent<Drasario.Ai.DOTS.AiRouteStatus>(playerEntity, new Drasario.Ai.DOTS.AiRouteStatus
            {
                PreviousRouteId = RacingLineRouteId.NULL, CurrentRouteId = RacingLineRouteId.NULL
            });

            entityCommandBuffer.AddComponent<TrafficAiRouteSelection>(playerEntity, new TrafficAiRouteSelection
            {
                targetRouteId = RacingLineRouteId.NULL
            });

            AddPreferredRoutes(entityCommandBuffer, playerEntity);

            // If no blob is registered under RacingLineToPathParametersId, the container component
            // is simply left out and the rest of the setup still stands.
            if (blobAssetManager.TryGetBlobAssetReference<RacingLineToPathParametersBlob>(
                    settingsParameters.RacingLineToPathParametersId,
                    out BlobAssetReference<RacingLineToPathParametersBlob> blobReference))
            {
                entityCommandBuffer.AddComponent<RacingLineToPathParametersBlobContainer>(playerEntity,
                    new RacingLineToPathParametersBlobContainer()
                    {
                        blobReference = blobReference
                    });
            }
        }

        private void AddPreferredRoutes(EntityCommandBuffer entityCommandBuffer, Entity aiEntity)
        {
            var racingLine = GetRacingLine();

            entityCommandBuffer.AddBuffer<RacingLinePreferredRoute>(aiEntity);
            // SetBuffer returns a buffer held in the command buffer; the Adds below fill it, and
            // at playback it replaces the entity's buffer. For example, a RoutesCount of 3 yields
            // RouteId 0, 1 and 2, in that order.
            DynamicBuffer<RacingLinePreferredRoute> preferredRoutes = entityCommandBuffer.SetBuffer<RacingLinePreferredRoute>(aiEntity);
            int routeCount = racingLine.RoutesCount;
            for (int iRoute = 0; iRoute < routeCount; ++iRoute)
            {
                preferredRoutes.Add(new RacingLinePreferredRoute
                {
                    RouteId = new RacingLineRouteId(iRoute)
                });
            }
        }

        private Drasario.RacingLine.DOTS.RacingLine GetRacingLine()
        {
            RacingLineDataContainer racingLineContainer;
            if (!RacingLineComponentHelpers.TryGetRacingLineContainerFromScene(false, out racingLineContainer))
            {
                // With no racing line container in the scene, a default-constructed RacingLine is
                // returned, and the preferred-route buffer gets whatever route count that reports.
                return new Drasario.RacingLine.DOTS.RacingLine();
            }

            return new Drasario.RacingLine.DOTS.RacingLine(racingLineContainer);
        }
    }
}
