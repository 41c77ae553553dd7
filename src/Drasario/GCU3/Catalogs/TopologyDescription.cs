using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;
using Drasario.GCU3.Game;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Description class for a <see cref="ITopology"/>
    /// </summary>
    public sealed class TopologyDescription : IDescription, ITopology, IUnique
    {
        /// <inheritdoc/>
        public string TopologyName => _terrainScene;

        /// <inheritdoc/>
        public string SceneName => _terrainScene;

        /// <summary>
        /// Additional scenes to load for this <see cref="ITopology"/>
        /// </summary>
        public IReadOnlyList<string> AdditionalScenes => _additionalScenes;

        /// <summary>
        /// The name for this object as a <see cref="LocalizedString"/>
        /// </summary>
        public LocalizedString LocalizedName => _localizedName;

        /// <inheritdoc/>
        public AddressableReference TopologyBackgroundRef => _topologyBackgroundRef;

        /// <summary>
        /// UniqueID of the <see cref="CountryDescription"/> for this <see cref="TopologyDescription"/>
        /// </summary> 
        public UniqueId CountryUniqueId => _countryUniqueId;

        /// <summary>
        /// Is this track a highway type?
        /// </summary>
        public bool IsHighway => _isHighway;

        /// <summary>
        /// Gets the handled weathers
        /// </summary>
        public ICollection<WeatherType> HandledWeathers => _weathersBank.HandledWeathers.Keys;


        /// <summary>
        /// Both TopologyName and SceneName return this value.
        /// </summary>
        [Tooltip("Unity Scene for the Terrain")]
        [DtdSerializeField]
        [Scene(isTopologyScene: true)]
        [DtdFormerlySerializedAs("_sceneName")]
        private string _terrainScene = string.Empty;

        [Tooltip("Scenes to be loaded additively")]
        [DtdSerializeField]
        [Scene(isTopologyScene: true)]
        [DtdFormerlySerializedAs("_terrainScenesName")]
        private List<string> _additionalScenes = new List<string>();

        [DtdSerializeField]
        private LocalizedString _localizedName = new LocalizedString();

        [Tooltip("Specify which weather can be handled on that Topology. Not all weather types need to be handled.")]
        [DtdSerializeField]
        private TopologyWeathersBank _weathersBank = new TopologyWeathersBank();

        [DtdSerializeField]
        private AddressableReference _topologyBackgroundRef = AddressableReference.Default;

        [DtdSerializeField]
        [UniqueIdLinker(typeof(CountryDescription))]
        private UniqueId _countryUniqueId = UniqueId.Invalid;

        [DtdSerializeField]
        private bool _isHighway = false;

        /// <summary>
        /// Represent a mapping between <see cref="WeatherType"/> to a straight-forward reference.
        /// </summary>
        /// <param name="weather"> The <see cref="WeatherType"/> we're looking the weather for </param>
        /// <param name="weatherReference"> The prefab we're looking for</param>
        /// <returns> If this <see cref="WeatherType"/> is handled by this <see cref="TopologyDescription"/></returns>
        public bool TryGetWeatherPrefab(WeatherType weather, out AddressableReference weatherReference)
        {
            // False for weathers the bank does not map; not every WeatherType needs an entry.
            return _weathersBank.HandledWeathers.TryGetValue(weather, out weatherReference);
        }
    }

    /// <summary>
    /// Bank of availables weathers, mapped with their respective address
    /// </summary>
    [Serializable]
    public sealed class TopologyWeathersBank
    {
        /// <summary>
        /// The weather and the address of the weather prefab to use for this <see cref="TopologyDescription"/>
        /// </summary>
        public Dictionary<WeatherType, AddressableReference> HandledWeathers => _handledWeathers;

        /// <summary>
        /// Keyed by WeatherType, so each weather has at most one prefab reference.
        /// </summary>
        [Tooltip("Which prefab should be used by WeatherType")]
        [DtdSerializeField]
        [Scene(isTopologyScene: true)]
        private Dictionary<WeatherType, AddressableReference> _handledWeathers = new Dictionary<WeatherType, AddressableReference>();
    }
}
