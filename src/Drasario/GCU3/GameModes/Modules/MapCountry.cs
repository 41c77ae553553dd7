using UnityEngine;
using Drasario.Core;
using Drasario.GCU3.Catalogs;
using Drasario.Common;

namespace Drasario.GCU3.GameModes.Modules
{
    /// <summary>
    /// Class that represents a country on the map
    /// </summary>
    [UseVisualElements]
    public sealed class MapCountry : MonoBehaviour
    {
        /// <summary>
        /// The ID for this country
        /// </summary>
        public UniqueId CountryUniqueId => _countryUniqueId;

        /// <summary>
        /// Starts as UniqueId.Invalid until a country is linked in the inspector.
        /// </summary>
        [UniqueIdLinker(typeof(CountryDescription))]
        [SerializeField]
        private UniqueId _countryUniqueId = UniqueId.Invalid;
    }
}
