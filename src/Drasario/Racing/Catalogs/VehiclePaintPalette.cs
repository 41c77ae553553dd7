/*
 * Groups the zoned paints offered together to the user under one id and an optional localized
 * name. The zone of the first zoned paint counts as the palette's main zone, and the text form
 * shows it.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Serialization;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Paint describer, contains all the paints zoned together for the user
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "IdentifierTypo")]
    public class VehiclePaintPalette : IUnique
    {
        [DtdSerializeField] UniqueId _uniqueId = UniqueId.NeedsRegistration;

        [DtdSerializeField, OptionalModule]
        LocalizedString _localizedName;
        
        [DtdSerializeField] string _editionName = "";
        
        [DtdSerializeField] List<VehicleZonedPaint> _zonedPaints = new List<VehicleZonedPaint>();

        public UniqueId UniqueId => _uniqueId;
        
        public List<VehicleZonedPaint> ZonedPaints => _zonedPaints;
        
        public LocalizedString LocalizedName => _localizedName;

        public override string ToString() => $"Palette {_editionName} ({_uniqueId}). Main Zone {GetMainZone()}";

        /// <summary>
        /// Returns an empty string when the optional localized name is null.
        /// </summary>
        public string GetLocalizedName() => _localizedName == null ? string.Empty : _localizedName.Text;

        /// <summary>
        /// Null for an empty palette. Otherwise the first entry's zone is resolved lazily, and that
        /// lookup can itself return null and log a warning.
        /// </summary>
        public VehiclePaintZone GetMainZone()
        {
            if(_zonedPaints.Count > 0)
            {
                return _zonedPaints[0].PaintZone;
            }
            else
            {
                return null;
            }
        }
    }
}
