/*
 * Catalog entry for a race: a track id, a weather, an optional placement provider and a RaceSetup
 * holding lap count and race mode setup. Its display name is not stored but computed on each read
 * from the linked track description, so a missing track logs a warning and yields an empty name.
 * The scoring id is this description's own unique id, and lap count and looping fall back to 0 and
 * false when no RaceSetup is present.
 */
using Drasario.Core.FileSystem;
using System.Collections.Generic;

using Drasario.Core.Catalogs;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Racing.Catalogs;

using UnityEngine;
using Drasario.GCU3.Race;
using Drasario.GCU3.Game;

namespace Drasario.GCU3.Catalogs
{
    using Racing = Drasario.Racing;
    public class RaceDescription : IRaceDescription, IGCU3Race
    {
        public override string RaceName => ComputeName();

        public override UniqueId TrackUID => _trackUID;

        public WeatherType Weather => _raceWeather;

        public override Racing.Game.VehiclesPlacement.IRaceVehiclesPlacerProvider RacePlacementProvider => _racePlacementProvider;

        public RaceSetup RaceSetup => _raceSetup;

        public IRaceModeSetup RaceModeSetup => _raceSetup?.RaceModeSetup;

        /// <summary>
        /// Example: a RaceSetup with LapCount 0 gives a non-looping race, while 2 gives a looping
        /// one.
        /// </summary>
        public override bool IsLooping => _raceSetup != null && _raceSetup.LapCount > 0;

        public override int LapCount => _raceSetup != null ? _raceSetup.LapCount : 0;

        public UniqueId ScoringUID => UniqueId;

        [Tooltip("If here, this placement will override the one that's in the RaceMode")]
        [DtdSerializeField][OptionalModule]
        private Racing.Game.VehiclesPlacement.IRaceVehiclesPlacerProvider _racePlacementProvider;

        [Tooltip("Suffix for the auto generated name")]
        [DtdSerializeField]
        private string _editorName = string.Empty;

        [DtdSerializeField]
        [UniqueIdLinker(typeof(TrackDescription))]
        private UniqueId _trackUID = UniqueId.Invalid;

        [DtdSerializeField]
        private WeatherType _raceWeather = WeatherType.SunnyLightClouds;

        [FoldoutModule]
        [DtdSerializeField]
        private RaceSetup _raceSetup = new RaceSetup();

        public IReadOnlyList<AddressableReference> GetScenaricBehaviours()
        {
            // Race descriptions supply no scenaric behaviours; GCU3RaceContext adds them as an
            // override.
            return null;
        }

        public string ComputeName()
        {
            // The lookup's return value is ignored; a null out description is what signals failure
            // here.
            IBuildableCatalog<TracksCatalog, TracksCatalogData, TrackDescription>.TryRetrieveDescription(_trackUID, out TrackDescription trackDescription);
            if (trackDescription == null)
            {
                Drasario.Common.Logger.LogWarning(nameof(RaceDescription), $"Couldn't retrieve track description of uid {_trackUID}");
                return "";
            }

            return trackDescription.GetName();
        }
    }
}
