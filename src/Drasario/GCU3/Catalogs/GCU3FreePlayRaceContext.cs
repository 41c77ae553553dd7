/*
 * Wraps an existing race for free play, passing its name, track, placement and scoring id straight
 * through while letting the caller override lap count, weather and race mode setup. The race mode
 * setup is built once at construction by GCU3RaceModeSetupHelper from the base race's setup plus
 * the optional traffic, opponent count, AI preset bank and timer curve overrides. Properties are
 * only usable before Delete, which clears the stored references.
 */
using System.Collections.Generic;

using Drasario.Core.Catalogs;
using Drasario.Core;

using Drasario.Common;
using Drasario.GCU3.Race;
using Drasario.GCU3.Game;

namespace Drasario.GCU3.Catalogs
{
    using Racing = Drasario.Racing;
    public class GCU3FreePlayRaceContext : IDeletable
    {
        public string RaceName => _baseRace.RaceName;

        public UniqueId TrackUID => _baseRace.TrackUID;

        public Racing.Game.VehiclesPlacement.IRaceVehiclesPlacerProvider RacePlacementProvider => _baseRace.RacePlacementProvider;

        /// <summary>
        /// Example: a lap count override of 0 makes this context non-looping even when the base
        /// race loops.
        /// </summary>
        public bool IsLooping => LapCount > 0;

        public int LapCount
        {
            get
            {
                if (!_lapCount.HasValue)
                {
                    return _baseRace.LapCount;
                }

                return _lapCount.Value;
            }
        }

        public IRaceModeSetup RaceModeSetup
        {
            get
            {
                // If the helper produced no setup, the base race's own setup is used.
                if (_raceModeSetup == null)
                {
                    return _baseRace.RaceModeSetup;
                }
                return _raceModeSetup;
            }
        }

        public UniqueId ScoringUID => _baseRace.ScoringUID;

        /// <summary>
        /// Weather comes only from the constructor argument, never from the base race.
        /// </summary>
        public WeatherType Weather => _weather;

        private WeatherType _weather = WeatherType.SunnyLightClouds;

        private IGCU3Race _baseRace;
        private IRaceModeSetup _raceModeSetup;
        /// <summary>
        /// Null means no lap override, so LapCount reads the base race.
        /// </summary>
        private int? _lapCount;

        public GCU3FreePlayRaceContext(
            IGCU3Race baseRace,
            int? opponentCount = null,
            int? lapCount = null,
            float? gentleRunTimerModifierCurveModifier = null,
            TrafficDataSetup trafficDataSetup = null,
            UniqueId? iaVehiclePresetBankIdOverride = null,
            WeatherType weather = WeatherType.SunnyLightClouds)
        {
            _baseRace = baseRace;
            _lapCount = lapCount;
            _weather = weather;

            _raceModeSetup = GCU3RaceModeSetupHelper.CloneRaceModeSetup(
                baseRace.RaceModeSetup, trafficDataSetup, opponentCount, iaVehiclePresetBankIdOverride, gentleRunTimerModifierCurveModifier);
        }

        /// <summary>
        /// Free-play contexts supply no scenaric behaviours; callers receive null, not an empty
        /// list.
        /// </summary>
        public IReadOnlyList<AddressableReference> GetScenaricBehaviours()
        {
            return null;
        }

        public void Delete()
        {
            _baseRace = null;
            _raceModeSetup = null;
            _lapCount = null;
        }
    }
}
