using UnityEngine;

namespace Drasario.Common.Quality
{
    /// <summary>
    /// Describes a Quality.
    /// Qualities must implement IQuality, which defines marker-like interface
    /// </summary>
    public class Quality : ScriptableObject, IQuality
    {

    }
}
