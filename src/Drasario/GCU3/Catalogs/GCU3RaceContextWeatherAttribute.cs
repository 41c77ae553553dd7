using Drasario.GCU3.Game;
using Drasario.Racing.Catalogs;
using UnityEngine;

#nullable enable

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Forces the context to get the weather from the race.
    /// </summary>
    public class GCU3RaceContextWeatherAttribute : PropertyAttribute
    {
    }
}
