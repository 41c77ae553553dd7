/*
 * Holds the paint shader appliers and paint zones of a vehicle paint configuration and answers
 * lookups over them. Zones and appliers are found by linear search on their unique ids. On the
 * first indexing request it builds a map from each zone to its applier plus a slot number. The
 * slot counts how many earlier zones, in list order, use the same applier. The map is built once,
 * so later changes to the lists do not reach it.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePaintsConfigurationDescription : IDescription
    {
        [DtdSerializeField]
        private List<IPaintShaderApplier> _shaderAppliers = new();
        
        [DtdSerializeField] 
        private List<VehiclePaintZone> _paintZones = new();
        
        /// <summary>
        /// Built lazily on first use and never rebuilt afterwards.
        /// </summary>
        private Dictionary<VehiclePaintZone, ShaderApplierIndexing> _shaderAppliersIndexing;
            
        public List<VehiclePaintZone> Zones => _paintZones;

        /// <summary>
        /// Returns the first zone with a matching id; any later zone with the same id is never
        /// returned.
        /// </summary>
        public bool TryGetPaintZone(UniqueId paintZoneUniqueID, out VehiclePaintZone paintZone)
        {
            foreach (VehiclePaintZone zone in _paintZones)
            {
                if (zone.UniqueId.Equals(paintZoneUniqueID))
                {
                    paintZone = zone;
                    return true;
                }
            }

            paintZone = null;
            return false;
        }
        
        public bool TryGetShaderApplier(UniqueId shaderApplierUniqueId, out IPaintShaderApplier shaderApplier)
        {
            foreach (IPaintShaderApplier applier in _shaderAppliers)
            {
                if (applier.UniqueId.Equals(shaderApplierUniqueId))
                {
                    shaderApplier = applier;
                    return true;
                }
            }

            shaderApplier = null;
            return false;
        }

        public bool TryGetShaderApplierIndexing(VehiclePaintZone paintZone, out ShaderApplierIndexing indexing)
        {
            if (_shaderAppliersIndexing == null)
            {
                _shaderAppliersIndexing = CreateShaderApplierIndexing();
            }

            return _shaderAppliersIndexing.TryGetValue(paintZone, out indexing);
        }

        private Dictionary<VehiclePaintZone, ShaderApplierIndexing> CreateShaderApplierIndexing()
        {
            Dictionary<VehiclePaintZone, ShaderApplierIndexing> indexings = new(_paintZones.Count);
            // Counts, per applier, how many zones have been assigned to it so far.
            Dictionary<IPaintShaderApplier, int> paintZonesApplierCursors = new ();
            
            foreach (VehiclePaintZone paintZone in _paintZones)
            {
                ShaderApplierIndexing indexing = null;
                if (TryGetShaderApplier(paintZone.ShaderApplierUniqueId, out IPaintShaderApplier applier))
                {
                    int cursor = 0;
                    // TryGetValue leaves cursor at 0 when the applier is new, so that applier's
                    // first zone gets slot 0.
                    if (!paintZonesApplierCursors.TryGetValue(applier, out cursor))
                    {
                        paintZonesApplierCursors.Add(applier, 0);
                    }

                    indexing = new ShaderApplierIndexing(applier, cursor);
                    // Example: for zones A, B and C, where A and C use applier P and B uses Q, the
                    // slots are A 0, B 0 and C 1.
                    paintZonesApplierCursors[applier]++;
                }
                // A zone whose applier id matches nothing is still added with a null indexing, so
                // a lookup returns true with null for it; the same zone instance listed twice
                // makes Add throw.
                indexings.Add(paintZone, indexing);
            }

            return indexings;
        }
        
        public class ShaderApplierIndexing
        {
            public IPaintShaderApplier ShaderApplier;
            public int PaintZoneApplySlot;

            public ShaderApplierIndexing(IPaintShaderApplier shaderApplier, int paintZoneApplySlot)
            {
                ShaderApplier = shaderApplier;
                PaintZoneApplySlot = paintZoneApplySlot;
            }
        }
    }
}
