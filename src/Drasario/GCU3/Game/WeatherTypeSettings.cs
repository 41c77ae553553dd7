/*
 * ScriptableObject mapping weather types to localized names. The inspector list of
 * WeatherLocalizedKey entries is turned into a dictionary on the first lookup, and that dictionary
 * is then reused. RetrieveLocalizedName reads from it and returns null for types without an entry.
 */
namespace Drasario.GCU3.Game
{
    using System;
    using System.Collections.Generic;
    using Common;
    using Core.Localization;
    using UnityEngine;

    [UseVisualElements]
    public sealed class WeatherTypeSettings : ScriptableObject
    {
        #region Exposed methods

        /// <summary>
        /// Returns null when the type has no entry, so callers must handle a missing name.
        /// </summary>
        public LocalizedString RetrieveLocalizedName(WeatherType weatherType)
        {
            if (!LocalizedNameByWeather.TryGetValue(weatherType, out LocalizedString localizedName))
            {
                return null;
            }

            return localizedName;
        }

        #endregion

        #region Protected and private methods

        /// <summary>
        /// TryAdd keeps the first entry for each weather. Later duplicates are logged as a warning
        /// and dropped.
        /// </summary>
        private Dictionary<WeatherType, LocalizedString> ConstructLocalizedNameByWeather()
        {
            Dictionary<WeatherType, LocalizedString> localizedNameByWeather = new Dictionary<WeatherType, LocalizedString>();

            foreach (var localizedName in _weathersLocalizedNames)
            {
                if (!localizedNameByWeather.TryAdd(localizedName.Weather, localizedName.LocalizedName))
                {
                    IDrasarioLogger.LogWarning<GCU3Tags.UI>($"Cannot add the same weather {localizedName.Weather} multiple times, it seems settings are incorrect!", this);
                }
            }

            return localizedNameByWeather;
        }

        #endregion

        #region Protected and private fields

        [SerializeField, ListFoldoutModule(ListFoldoutModuleAttribute.FoldoutBehaviour.FoldoutsOnItems)]
        private List<WeatherLocalizedKey> _weathersLocalizedNames = new List<WeatherLocalizedKey>();

        /// <summary>
        /// Filled lazily by LocalizedNameByWeather. Once built, later edits to
        /// _weathersLocalizedNames are not reflected.
        /// </summary>
        [SerializeField]
        private Dictionary<WeatherType, LocalizedString> _localizedNameByWeather;

        #endregion Protected and private fields

        #region Protected and private properties

        private Dictionary<WeatherType, LocalizedString> LocalizedNameByWeather
        {
            get
            {
                // Builds the dictionary only while the cache is null, so the list is read once.
                _localizedNameByWeather ??= ConstructLocalizedNameByWeather();
                return _localizedNameByWeather;
            }
        }

        #endregion

        /// <summary>
        /// One inspector row pairing a weather type with its localized name.
        /// </summary>
        [Serializable]
        [UseVisualElements]
        public sealed class WeatherLocalizedKey
        {
            #region Exposed properties

            public WeatherType Weather => _weather;
            public LocalizedString LocalizedName => _localizedName;

            #endregion Exposed properties

            #region Protected and private fields

            /// <summary>
            /// Defaults to the first WeatherType value.
            /// </summary>
            [SerializeField]
            private WeatherType _weather = default;

            [SerializeField] private LocalizedString _localizedName = new LocalizedString();

            #endregion Protected and private fields
        }
    }
}
