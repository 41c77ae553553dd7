/*
 * ScriptableObject asset holding WeatherData entries and looking one up by its weather type.
 */
namespace Drasario.GCU3.Game
{
    using System;
    using Common;
    using Core;
    using Core.Localization;
    using UnityEngine;

    [UseVisualElements]
    public class EnvironmentsDataSettings : ScriptableObject
    {
        #region Exposed methods

        /// <summary>
        /// Linear scan in array order. When entries repeat a type, the first match wins. Returns
        /// null when no entry has the requested type.
        /// </summary>
        public WeatherData FindWeather(WeatherType weatherType)
        {
            int weathersCount = _weathers.Length;
            for (int i = 0; i < weathersCount; i++)
            {
                var weatherData = _weathers[i];
                if (weatherData.Weather == weatherType)
                {
                    return weatherData;
                }
            }

            return null;
        }

        #endregion Exposed methods

        #region Exposed properties

        public WeatherData[] Weathers => _weathers;

        #endregion Exposed properties

        #region Protected and private fields

        /// <summary>
        /// New assets start with one slot for each WeatherType value.
        /// </summary>
        [SerializeField] private WeatherData[] _weathers = new WeatherData[Enum.GetValues(typeof(WeatherType)).Length];

        #endregion Protected and private fields
    }
}
