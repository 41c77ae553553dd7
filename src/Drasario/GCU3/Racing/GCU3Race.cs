/*
 * Holds a snapshot of one race's setup: name, scoring and track ids, vehicle placement provider,
 * lap count, mode setup, scenaric behaviour references and weather. Each of the four constructors
 * copies the same eight values from a different source: a race description, a race context, a
 * free-play context or another IGCU3Race. The fields are written only during construction and are
 * read through getters afterwards. The lap count also decides whether the race loops.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;
using Drasario.Racing.Game;
using Drasario.Racing.Game.VehiclesPlacement;

namespace Drasario.GCU3.Racing
{
    public class GCU3Race : IGCU3Race
    {
        private string _raceName = string.Empty;
        private UniqueId _scoringUid = UniqueId.Invalid;
        private UniqueId _trackUid = UniqueId.Invalid;
        private IRaceVehiclesPlacerProvider _racePlacementProvider;
        
        private int _lapCount;

        private IRaceModeSetup _raceModeSetup;
        private IReadOnlyList<AddressableReference> _scenaricBehaviourAssetRefs;

        private WeatherType _weather = WeatherType.SunnyLightClouds;
            
        public string RaceName => _raceName;
        public UniqueId ScoringUID => _scoringUid;
        public WeatherType Weather => _weather;
        public UniqueId TrackUID => _trackUid;
        public IRaceVehiclesPlacerProvider RacePlacementProvider => _racePlacementProvider;
        /// <summary>
        /// For example, a LapCount of 3 gives IsLooping true, while a LapCount of 0 or any negative
        /// value gives false.
        /// </summary>
        public bool IsLooping => _lapCount > 0;
        public int LapCount => _lapCount;
        public IRaceModeSetup RaceModeSetup => _raceModeSetup;
        
        public GCU3Race(RaceDescription raceDescription)
        {
            _raceName = raceDescription.RaceName;
            _scoringUid = raceDescription.UniqueId;
            _trackUid = raceDescription.TrackUID;
            _racePlacementProvider = raceDescription.RacePlacementProvider;
            _lapCount = raceDescription.LapCount;
            _raceModeSetup = raceDescription.RaceModeSetup;
            // The returned list reference is stored as received; this class makes no copy of it.
            _scenaricBehaviourAssetRefs = raceDescription.GetScenaricBehaviours();
            _weather = raceDescription.Weather;
        }

        public GCU3Race(GCU3RaceContext raceContext)
        {
            _raceName = raceContext.RaceName;
            _scoringUid = raceContext.ScoringUID;
            _trackUid = raceContext.TrackUID;
            _racePlacementProvider = raceContext.RacePlacementProvider;
            _lapCount = raceContext.LapCount;
            _raceModeSetup = raceContext.RaceModeSetup;
            _scenaricBehaviourAssetRefs = raceContext.GetScenaricBehaviours();
            _weather = raceContext.Weather;
        }
        
        public GCU3Race(GCU3FreePlayRaceContext freePlayRaceContext)
        {
            _raceName = freePlayRaceContext.RaceName;
            _scoringUid = freePlayRaceContext.ScoringUID;
            _trackUid = freePlayRaceContext.TrackUID;
            _racePlacementProvider = freePlayRaceContext.RacePlacementProvider;
            _lapCount = freePlayRaceContext.LapCount;
            _raceModeSetup = freePlayRaceContext.RaceModeSetup;
            _scenaricBehaviourAssetRefs = freePlayRaceContext.GetScenaricBehaviours();
            _weather = freePlayRaceContext.Weather;
        }

        /// <summary>
        /// Copies another race's values. When the source is a GCU3Race, the scenaric list instance
        /// is shared with it, because GetScenaricBehaviours returns the field itself.
        /// </summary>
        public GCU3Race(IGCU3Race race)
        {
            _raceName = race.RaceName;
            _scoringUid = race.ScoringUID;
            _trackUid = race.TrackUID;
            _racePlacementProvider = race.RacePlacementProvider;
            _lapCount = race.LapCount;
            _raceModeSetup = race.RaceModeSetup;
            _scenaricBehaviourAssetRefs = race.GetScenaricBehaviours();
            _weather = race.Weather;
        }
        
        /// <summary>
        /// Returns the stored reference unchanged, so it is null if the source supplied null.
        /// </summary>
        public IReadOnlyList<AddressableReference> GetScenaricBehaviours()
        {
            return _scenaricBehaviourAssetRefs;
        }
    }
}
