/*
 * Serializable pair of a weather type and its localized name, stored as entries in
 * EnvironmentsDataSettings and matched by FindWeather.
 */
namespace Drasario.GCU3.Game
{
    using System;
    using Common;
    using Core.Localization;
    using UnityEngine;

    [Serializable]
    [UseVisualElements]
    public class WeatherData
    {
        #region Protected and private fields

        /// <summary>
        /// Defaults to the first WeatherType value.
        /// </summary>
        [SerializeField] private WeatherType _weather = default;
        [SerializeField] private LocalizedString _localizedName = new LocalizedString();

        #endregion Protected and private fields

        #region Exposed properties

        public WeatherType Weather => _weather;

        public LocalizedString LocalizedName => _localizedName;

        #endregion Exposed properties
    }
}
