/*
 * A serialized race context that points at a race in the races catalog by unique id and layers
 * optional overrides on it: a custom name, a race mode setup, a weather, a vehicle selection
 * override and scenaric behaviours. Most properties resolve the linked race lazily through
 * GetLinkedRace, which caches the RaceDescription once a lookup returns one, and fall back to an
 * invalid id, null or sunny weather when the race cannot be found. Lap count is never read from
 * the linked race; it comes only from this context's own field.
 */
using Drasario.Core.FileSystem;
using System.Collections.Generic;

using Drasario.Core.Catalogs;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Core.Localization;

using UnityEngine;
using Drasario.GCU3.Game;

namespace Drasario.GCU3.Catalogs
{
    using Racing = Drasario.Racing;
    [SerializeField, UseVisualElements]
    public sealed class GCU3RaceContext : IGCU3Race
    {
        public LocalizedString SpecificName => _specificName;
        public string RaceName => ComputeRaceName();


        public UniqueId TrackUID => GetLinkedRace()?.TrackUID ?? UniqueId.Invalid;

        public Racing.Game.VehiclesPlacement.IRaceVehiclesPlacerProvider RacePlacementProvider => GetLinkedRace()?.RacePlacementProvider;

        public bool IsLooping => LapCount > 0;

        public int LapCount => _lapCount;

        /// <summary>
        /// An enabled override setup takes priority; otherwise the linked race's setup is used, or
        /// null when no race is found.
        /// </summary>
        public IRaceModeSetup RaceModeSetup => _overriddenRaceModeSetup ?? GetLinkedRace()?.RaceModeSetup;

        public UniqueId ScoringUID => GetLinkedRace()?.ScoringUID ?? UniqueId.Invalid;

        /// <summary>
        /// Resolution order: weather override, then the linked race's weather, then
        /// SunnyLightClouds when no race is found.
        /// </summary>
        public WeatherType Weather => _overriddenWeather?.Weather ?? GetLinkedRace()?.Weather ?? WeatherType.SunnyLightClouds;

        public IVehicleSelectionOverride VehicleSelectionOverride => _vehicleSelectionOverride;

        [Tooltip("Is there a specific custom name for that race context. If nothing is set, the name of linked race will be used.")]
        [DtdSerializeField][SerializeField, OptionalModule]
        private LocalizedString _specificName = null;

        [Tooltip("Linked race in the RacesCatalog")]
        [DtdSerializeField][SerializeField][UniqueIdLinker(typeof(RaceDescription))]
        private UniqueId _race = UniqueId.Invalid;

        /// <summary>
        /// Example: 0 makes IsLooping false, while 3 gives a looping race with LapCount 3.
        /// </summary>
        [Tooltip("LapCount == 0 : non-looping race. LapCount == 1 : looping race but with one turn. LapCount > 1 : looping race with multiple turns")]
        [DtdSerializeField][SerializeField]
        private int _lapCount = 0;

        [Tooltip("Overriden IRaceModeSetup. When enabled, this will take priority over RaceDescription.RaceModeSetup")]
        [DtdSerializeField][SerializeField][OptionalModule]
        private IRaceModeSetup _overriddenRaceModeSetup;

        [DtdSerializeField][SerializeField][OptionalModule]
        private ScenaricBehaviours _scenaricBehaviours = null;

        [Tooltip("Overriden IRaceModeSetup. When enabled, this will take priority over RaceDescription.RaceModeSetup")]
        [DtdSerializeField][SerializeField][OptionalModule]
        private IVehicleSelectionOverride _vehicleSelectionOverride = null;

        [Tooltip("Overrides the weather specified in referenced race")]
        [DtdSerializeField][SerializeField][OptionalModule]
        private WeatherOverride _overriddenWeather = null;

        /// <summary>
        /// Filled by GetLinkedRace; it carries no serialization attributes.
        /// </summary>
        private RaceDescription _cachedRace;

        public override string ToString()
        {
            return RaceName;
        }

        public IReadOnlyList<AddressableReference> GetScenaricBehaviours()
        {
            // Null when the scenaric behaviours module is not set.
            return _scenaricBehaviours?.ScenaricBehaviourAssetRefs;
        }

        private string ComputeRaceName()
        {
            // An empty custom name counts as unset and falls through to the linked race's name.
            if (_specificName != null && _specificName.Text != "")
            {
                return _specificName.Text;
            }

            RaceDescription linkedRace = GetLinkedRace();
            if (linkedRace == null)
            {
                // GetLinkedRace has already logged the missing race, so an empty name is returned
                // quietly.
                return "";
            }

            // When the linked race's name is null, a diagnostic name containing the race id is
            // returned instead.
            return linkedRace.RaceName ?? $"{nameof(GCU3RaceContext)} with no race {_race} associated";
        }

        private RaceDescription GetLinkedRace()
        {
            // Only a non-null result stops later lookups; while the cache is null every call
            // retries the catalog and logs again on failure.
            if (_cachedRace == null)
            {
                if (!IBuildableCatalog<RacesCatalog, RacesCatalogData, RaceDescription>.TryRetrieveDescription(in _race, out _cachedRace))
                {
                    IDrasarioLogger.LogError<GCU3Tags.RaceModes>(
                    $"No race of unique Id {_race} could be found on {nameof(GCU3RaceContext)} !");
                }
            }
            return _cachedRace;
        }

    }
}
