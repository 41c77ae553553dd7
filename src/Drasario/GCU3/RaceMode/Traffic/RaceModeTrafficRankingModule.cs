/*
 * Keeps a TrafficRanking of traffic actors for the race. The ranking is created at pre-start and
 * fed each actor that the traffic vehicle creation module reports. It is recomputed on every
 * update and released on Delete. Without a creation module the ranking still exists but receives
 * no actors.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Actor;
using Drasario.Racing.Game;
using UnityEngine;

namespace Drasario.GCU3.RaceMode.Traffic
{
    public sealed class RaceModeTrafficRankingModule : IRaceModeModule
    {
        public TrafficRanking Ranking => _ranking;
        /// <summary>
        /// True so that Update runs every frame and keeps the ranking current.
        /// </summary>
        public override bool HasUpdate => true;
        
        private TrafficRanking _ranking;
        private RaceModeTrafficVehicleCreationModule _raceModeTrafficVehicleCreationModule;

        public RaceModeTrafficRankingModule(IGameMode gameMode) : base(gameMode)
        {
        }

        /// <summary>
        /// The null checks let Delete run even when pre-start never happened, and they stop a
        /// second call from repeating the cleanup.
        /// </summary>
        public override void Delete()
        {
            base.Delete();
            
            if (_ranking != null)
            {
                _ranking.Delete();
                _ranking = null;
            }
            
            if (_raceModeTrafficVehicleCreationModule != null)
            {
                _raceModeTrafficVehicleCreationModule.OnTrafficActorCreatedEvent -= OnTrafficActorGenerated;
                _raceModeTrafficVehicleCreationModule = null;
            }
        }

        public override void OnGameModePreStart(ref Common.QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);
            
            _ranking = new TrafficRanking();
            
            // The subscription is made only if a creation module is registered on the game mode at
            // pre-start.
            if (GameMode.TryGetFirstModuleOfType(out _raceModeTrafficVehicleCreationModule))
            {
                _raceModeTrafficVehicleCreationModule.OnTrafficActorCreatedEvent += OnTrafficActorGenerated;
            }
        }

        public override void Update(float deltaTime)
        {
            base.Update(deltaTime);
            
            if (_ranking != null)
            {
                _ranking.UpdateRanking();
            }
        }

        private void OnTrafficActorGenerated(TrafficActor trafficActor)
        {
            // Relies on _ranking having been created in pre-start before any creation event fires.
            _ranking.InitTrafficActor(trafficActor);
        }
        
        private void OnTrafficActorRemoved(TrafficActor trafficActor)
        {
            _ranking.RemoveTrafficActor(trafficActor);
        }
    }
}
