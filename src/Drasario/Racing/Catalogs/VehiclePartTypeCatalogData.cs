/*
 * Catalog data for vehicle part types with a lookup from each DynamicCharacteristic to the part
 * type descriptions whose dynamic influences name it. GetPartTypesWithDynamicCharacteristics
 * builds the lookup lazily on first read. The lookup then stays as built until ClearDescCache or
 * BuildDescCache is called, so later changes to Descriptions need one of them.
 */
using System.Collections.Generic;
using Drasario.Core.FileSystem;

namespace Drasario.Racing.Catalogs
{
    [System.Serializable]
    public class VehiclePartTypeCatalogData : IDatabaseData<VehiclePartTypeDescription, VehiclePartTypeCatalog>
    {
        Dictionary<DynamicCharacteristic, List<VehiclePartTypeDescription>> PartDescCache {
            get {
                // An empty dictionary counts as unbuilt, so when no description has influences the
                // scan reruns on every read.
                if (_partDescCache.Count == 0)
                {
                    BuildDescCache();
                }
                return _partDescCache;
            }
        }

        public List<VehiclePartTypeDescription> GetPartTypesWithDynamicCharacteristics(DynamicCharacteristic characteristic)
        {
            // Returns the cached list itself, so callers share it with the cache; returns null
            // when no part type influences the characteristic.
            if (PartDescCache.TryGetValue(characteristic, out List<VehiclePartTypeDescription> parts))
            {
                return parts;
            }
            return null;
        }

        public void BuildDescCache()
        {
            // Clearing first keeps repeated builds from appending duplicates.
            ClearDescCache();
            foreach (VehiclePartTypeDescription desc in Descriptions)
            {
                if (desc.HasDynamicInfluences)
                {
                    foreach (VehicleLeveledInfluences influences in desc.DynamicInfluences.VehiclePartTypeInfluences.Influences)
                    {
                        if (!_partDescCache.ContainsKey(influences.Characteristic))
                        {
                            _partDescCache.Add(influences.Characteristic, new List<VehiclePartTypeDescription>());
                        }
                        // A description that names the same characteristic in two influences is
                        // added to that list twice.
                        _partDescCache[influences.Characteristic].Add(desc);
                    }
                }
            }
        }

        public void ClearDescCache()
        {
            _partDescCache.Clear();
        }

        Dictionary<DynamicCharacteristic, List<VehiclePartTypeDescription>> _partDescCache = new Dictionary<DynamicCharacteristic, List<VehiclePartTypeDescription>>();
    }
}
