/*
 * Mutable holder of per-lane traffic state tied to one main racer: the live and traffic rankings,
 * the current first and last actors, the actors that should occupy those ends, the next actor and
 * car pattern to spawn, and a minimum and maximum actor distance. Only the main racer is fixed at
 * construction, and every other member is a plain read/write property over its field.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Actor;
using Drasario.GCU3.Traffic;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.RaceMode.Traffic
{
    public sealed class TrafficLaneData
    {
        /// <summary>
        /// Read-only after construction, unlike the other properties.
        /// </summary>
        public IRacer MainRacer => _mainRacer;

        public LiveRanking LiveRanking { get => _liveRanking; set => _liveRanking = value; }
        public TrafficRanking TrafficRanking { get => _trafficRanking; set => _trafficRanking = value; }
        public TrafficActor FirstActor { get => _firstActor; set => _firstActor = value; }
        public TrafficActor LastActor { get => _lastActor; set => _lastActor = value; }
        public TrafficActor ActorToSpawn { get => _actorToSpawn; set => _actorToSpawn = value; }
        public TrafficCarPattern PatternToSpawn { get => _patternToSpawn; set => _patternToSpawn = value; }
        public TrafficActor ShoudlBeFirstActor { get => _shouldBeFirstCar; set => _shouldBeFirstCar = value; }
        public TrafficActor ShouldBeLastActor { get => _shouldBeLastCar; set => _shouldBeLastCar = value; }
        public float MinActorDistance { get => _minActorDistance; set => _minActorDistance = value; }
        public float MaxActorDistance { get => _maxActorDistance; set => _maxActorDistance = value; }

        public TrafficLaneData(IRacer mainRacer, LiveRanking liveRanking, TrafficRanking trafficRanking)
        {
            _mainRacer = mainRacer;
            _liveRanking = liveRanking;
            _trafficRanking = trafficRanking;
        }

        private IRacer _mainRacer;

        private LiveRanking _liveRanking;
        private TrafficRanking _trafficRanking;

        /// <summary>
        /// The actor and pattern fields start null and the distance fields start at 0 until a
        /// caller assigns them.
        /// </summary>
        private TrafficActor _firstActor;
        private TrafficActor _lastActor;
        private TrafficActor _actorToSpawn;
        private TrafficCarPattern _patternToSpawn;
        private TrafficActor _shouldBeFirstCar;
        private TrafficActor _shouldBeLastCar;

        private float _minActorDistance;
        private float _maxActorDistance;
    }
}
