/*
 * Holds one weather choice that GCU3RaceContext prefers over its linked race's weather when set.
 */
using Drasario.Serialization;
using Drasario.GCU3.Game;


namespace Drasario.GCU3.Catalogs
{
    public sealed class WeatherOverride
    {
        public WeatherType Weather => _weather;

        [DtdSerializeField][GCU3RaceContextWeather]
        private WeatherType _weather = WeatherType.SunnyLightClouds;

    }
}
