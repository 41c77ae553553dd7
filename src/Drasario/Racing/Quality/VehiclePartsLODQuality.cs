using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Racing.Quality
{
    /// <summary>
    /// Used in order to define the complexity of displayed vehicles
    /// At Level of Detail 0, vehicle is quite "complete"
    /// At Level of Detail 1, some details are removed (see variants)
    /// </summary>
    public class VehiclePartsLODQuality : Drasario.Common.Quality.Quality
    {
        [SerializeField]
        private List<VehicleActorLODSettings> _lodSettings = new List<VehicleActorLODSettings>();

        /// <summary>
        /// LOD indices run from 0 to this count minus one; 0 is the most complete vehicle.
        /// </summary>
        public int LODCount => _lodSettings.Count;

        /// <returns>The <see cref="VehicleActorLODSettings"/> that are set for the specified Level of Detail (LOD)</returns>
        public IVehicleActorLODSettings GetLODSettings(int lod)
        {
            // Returns null for an index past the list, so callers must handle a missing level; a
            // negative index is not checked and throws.
            if (lod < _lodSettings.Count)
            {
                return _lodSettings[lod];
            }
            else
            {
                return null;
            }
        }
    }
}
