/*
 * Extends the base race mode data with a post-race handler, the retry-intro choice, radio data and
 * scenaric behaviour references. It also derives the country from the race's track. Only the
 * handler and the retry flag come from the constructor; radio data and scenaric references are set
 * through their properties afterwards. Delete releases these extra members before handing off to
 * the base cleanup.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.Radio;
using Drasario.GCU3.Race;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.Racing
{
    public sealed class GCU3RaceModeData : RaceModeData, IRadioDataProvider, ICountryGameModeData
    {
        public IPostRaceHandler PostRaceHandler => _postRaceHandler;
        public bool SkipCinematicIntroOnRetry => _skipCinematicIntroOnRetry;
        public GameModeRadioData RadioData { get => _radioData; set => _radioData = value;}
        public List<AddressableReference> ScenaricBehaviourAssetRefs { get => _scenaricBehaviourAssetRefs; set => _scenaricBehaviourAssetRefs = value;}
        /// <summary>
        /// Computed from the base Race on every read, not cached.
        /// </summary>
        public UniqueId CountryId => GCU3RaceModeHelpers.GetTrackCountry(Race);

        private IPostRaceHandler _postRaceHandler;
        private bool _skipCinematicIntroOnRetry = true; //if true, switch to post race if we retry instead of re-running the intro cinematic
        private GameModeRadioData _radioData;

        private List<AddressableReference> _scenaricBehaviourAssetRefs;

        public GCU3RaceModeData(GCU3Race race,
            RaceModeDataParameters? parameters = default,
            RaceSettingsOverride raceSettingsOverride = null, 
            IGameModeData extraCustomData = null,
            IPostRaceHandler postRaceHandler = null, 
            bool skipCinematicIntroOnRetry = true, 
            params IRacerData[] predefinedRacers) 
            : base(race, parameters, raceSettingsOverride, extraCustomData, predefinedRacers)
        {
            _postRaceHandler = postRaceHandler;
            _skipCinematicIntroOnRetry = skipCinematicIntroOnRetry;
        }

        public override void Delete()
        {
            _postRaceHandler = null;

            if (_radioData != null)
            {
                _radioData.Delete();
                _radioData = null;
            }

            if (_scenaricBehaviourAssetRefs != null)
            {
                // Clear empties the list object itself, so any other holder of the same reference,
                // such as the caller that set it through the property, also sees it emptied.
                _scenaricBehaviourAssetRefs.Clear();
                _scenaricBehaviourAssetRefs = null;
            }
            
            // The base cleanup runs last, after the GCU3-specific members have been released.
            base.Delete();
        }
    }
}
