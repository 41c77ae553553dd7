using Drasario.Ai.DOTS;
using Drasario.DOTS;
using Drasario.GCU3.RacingLine;
using Drasario.GCU3.Traffic;
using Drasario.RacingLine.DOTS;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;

namespace Drasario.GCU3.Ai.DOTS
{
    [UpdateInGroup(typeof(AiStrategicLayerSystemGroup), OrderFirst = true)]
    [BurstCompile]
    public partial struct TrafficAiSelectPreferredRouteSystem : ISystem
    {
        // Max distance to the preferred route, we prefer the current route if it isn't taking the AI too far away
        private const float MAX_ROUTE_DISTANCE_TO_AI = 200.0f;

        #region Local parameters

        private EntityQuery _aiEntityQuery;
        private BufferLookup<RacingLinePreferredRoute> _racingLinePreferredRouteTypeRW;
        private ComponentLookup<RacingLineRouteStatus> _racingLineRouteStatusTypeRO;

        #endregion

        #region ISystem

        public void OnCreate(ref SystemState state)
        {
            _aiEntityQuery = state.GetEntityQuery(new[]
            {
                new EntityQueryDesc()
                {
                    // The components here must cover every parameter of
                    // OrderAIPreferredRouteJob.Execute. TrafficAiRouteSelection is read-write
                    // because its targetRouteId is overwritten.
                    All = new ComponentType[]
                    {
                        ComponentType.ReadOnly<ActivateTag>(),

                        // All tags for AI
                        ComponentType.ReadOnly<TrafficAiTag>(),

                        ComponentType.ReadOnly<AiRacingLineContainer>(),
                        ComponentType.ReadOnly<AiRacingLineRegistration>(),
                        ComponentType.ReadOnly<AiBehaviourDynamicsEntity>(),
                        ComponentType.ReadOnly<AiLaneComponentData>(),

                        ComponentType.ReadOnly<TrafficAiRouteTransition>(),

                        ComponentType.ReadWrite<TrafficAiRouteSelection>(),
                    }
                }
            });

            // Passing false makes the lookup writable, because the job reorders preferred routes
            // in place.
            _racingLinePreferredRouteTypeRW = state.GetBufferLookup<RacingLinePreferredRoute>(false);
            _racingLineRouteStatusTypeRO = state.GetComponentLookup<RacingLineRouteStatus>(isReadOnly: true);
        }

        public void OnDestroy(ref SystemState state)
        {
        }

        [BurstCompile]
        public void OnUpdate(ref SystemState state)
        {
            // Lookups must be refreshed every update before scheduling, or the job would use stale
            // type handles.
            _racingLinePreferredRouteTypeRW.Update(ref state);
            _racingLineRouteStatusTypeRO.Update(ref state);

            // Schedule job to assign them a route
            state.Dependency = new OrderAIPreferredRouteJob
            {
                RacingLinePreferredRouteTypeRW = _racingLinePreferredRouteTypeRW,
                RacingLineRouteStatusTypeRO = _racingLineRouteStatusTypeRO,
            }.ScheduleParallel(
                query: _aiEntityQuery,
                dependsOn: state.Dependency
            );
        }
        #endregion

        [BurstCompile]
        private partial struct OrderAIPreferredRouteJob : IJobEntity
        {
            /// <summary>
            /// Each job iteration writes the buffer on its own aiBehaviourDynamics.value entity.
            /// Parallel writes stay apart only if no two traffic AIs share a dynamics entity.
            /// </summary>
            [NativeDisableParallelForRestriction]
            public BufferLookup<RacingLinePreferredRoute> RacingLinePreferredRouteTypeRW;
            
            [ReadOnly]
            public ComponentLookup<RacingLineRouteStatus> RacingLineRouteStatusTypeRO;

            [BurstCompile]
            public void Execute(
                ref TrafficAiRouteSelection aiRouteSelection,
                in AiBehaviourDynamicsEntity aiBehaviourDynamics,
                in AiRacingLineContainer racingLineContainer,
                in AiRacingLineRegistration registration,
                in AiLaneComponentData aiLaneComponentData,
                in TrafficAiRouteTransition aiRouteTransition
            )
            {
                // Get preferred route list
                var preferredRouteBuffer = RacingLinePreferredRouteTypeRW[aiBehaviourDynamics.value];
                
                // Get the current Route Id
                var currentRouteId = RacingLineRouteStatusTypeRO[aiBehaviourDynamics.value].CurrentRouteId;

                
                // Nothing to be ordered
                if (preferredRouteBuffer.Length <= 1)
                {
                    // An empty or single-entry buffer has no order to change. Target selection is
                    // skipped as well, so targetRouteId keeps its previous value.
                    return;
                }

                // If we are transitionning, do not modify preferred routes
                // BUT: if we are in on a route exit, force change route to the exit route
                if (!aiRouteTransition.transitionEntranceToMain
                    && !aiRouteTransition.transitionMainToMain
                    && !aiRouteTransition.transitionMainToExit
                    && !aiRouteTransition.isInTransition
                    && !TrafficCarModuleHelpers.IsRouteExit(racingLineContainer.racingLine, aiRouteSelection.targetRouteId))
                {
                    // Else we select closest route with intended link id
                    var closestRoute = GCU3RacingLineHelpers.GetClosestRouteFromLinkId(
                        racingLine: racingLineContainer.racingLine,
                        currentRouteId: currentRouteId,
                        laneComponentData: aiLaneComponentData,
                        registration: registration,
                        maxRouteDistanceFromAi: MAX_ROUTE_DISTANCE_TO_AI
                    );

                    // The current route id is used as the link id. Routes farther than
                    // MAX_ROUTE_DISTANCE_TO_AI from the AI are not picked as the closest route.
                    aiRouteSelection.targetRouteId = closestRoute;
                }

                // Swap current route and main route Ids in racing line data
                // so it can me 'preferred'
                var mainRouteId = racingLineContainer.racingLine.GetMainRouteId();

                // This runs even while transitioning or heading for an exit. The target kept from
                // an earlier frame is still pushed to the front every frame.
                SwapRoutesIfNeeded(
                    routes: ref preferredRouteBuffer,
                    mainRouteId: mainRouteId,
                    targetRouteId: aiRouteSelection.targetRouteId
                );
            }
            
            /// <summary>
            /// Forces the main route to be duplicated to the second slot and the current route to the first slot.
            /// Updates the routes to forcibly swap main route and current route, while validating Ids.
            /// </summary>
            void SwapRoutesIfNeeded(
                ref DynamicBuffer<RacingLinePreferredRoute> routes,
                in RacingLineRouteId mainRouteId,
                in RacingLineRouteId targetRouteId
            )
            {
                // Initial route id
                var initialTargetRouteIndex = -1;
                // The swaps only reorder entries and never add or remove any, so the cached length
                // stays valid through both searches.
                var length = routes.Length;
                
                for (int i = 0; i < length; i++)
                {
                    if (routes[i].RouteId == targetRouteId)
                    {
                        initialTargetRouteIndex = i;
                        break;
                    }
                }
                
                // If the target is not in the buffer, slot 0 keeps its old route. The main route
                // may still be moved into slot 1 below.
                if (initialTargetRouteIndex != -1)
                {
                    var tmpTarget = routes[0];
                    var routeTarget = routes[initialTargetRouteIndex];
                    routes[0] = routeTarget;
                    routes[initialTargetRouteIndex] = tmpTarget;
                }

                // Not on main route -> main route goes to the second slot
                if (targetRouteId != mainRouteId && routes.Length > 1)
                {
                    // The index variable is reused for the main route search and must be reset, or
                    // a stale target index would trigger a wrong swap.
                    initialTargetRouteIndex = -1;
                    for (int i = 0; i < length; i++)
                    {
                        if (routes[i].RouteId == mainRouteId)
                        {
                            initialTargetRouteIndex = i;
                            break;
                        }
                    }
                    
                    if (initialTargetRouteIndex != -1)
                    {
                        // The target is already in slot 0, so the main route goes into slot 1. For
                        // example, [A,B,M,T] with target T becomes [T,B,M,A] after the first swap
                        // and [T,M,B,A] after this one.
                        var tmpMainRoute = routes[1];
                        var routeMainRoute = routes[initialTargetRouteIndex];
                        routes[1] = routeMainRoute;
                        routes[initialTargetRouteIndex] = tmpMainRoute;
                    }
                }
            }
        }
    }
}
