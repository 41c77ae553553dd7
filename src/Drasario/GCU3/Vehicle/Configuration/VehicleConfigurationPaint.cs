/*
 * A serializable pair linking a paint zone id to a paint palette id, both Invalid until set. In
 * VehicleConfiguration, a palette id left Invalid means the palette is chosen from the model's
 * defaults for that zone. A zone that has no default palette ends up as an empty paint save entry.
 */
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.Vehicle.Configuration
{
    [UseVisualElements]
    [System.Serializable]
    public sealed class VehicleConfigurationPaint
    {
        #region PUBLIC PROPERTIES
        public UniqueId PaintZoneUniqueId => _paintZoneUniqueId;
        public UniqueId PaintPaletteUniqueId => _paintPaletteUniqueId;
        #endregion

        #region DTDSERIALIZEFIELD
        [DtdSerializeField, SerializeField, UniqueIdLinker(typeof(VehiclePaintZone))]
        private UniqueId _paintZoneUniqueId = UniqueId.Invalid;

        [DtdSerializeField, SerializeField, UniqueIdLinker(typeof(VehiclePaintPalette))]
        private UniqueId _paintPaletteUniqueId = UniqueId.Invalid;
        #endregion

        #region CONSTRUCTORS
        public VehicleConfigurationPaint(UniqueId paintZoneUniqueId, UniqueId paintPaletteUniqueId)
        {
            _paintZoneUniqueId = paintZoneUniqueId;
            _paintPaletteUniqueId = paintPaletteUniqueId;
        }

        #endregion
    }
}
