/*
 * A named, typed group of vehicle paint palettes with a lock-by-default flag, searched by palette
 * unique id. The configuration extension scans these groups to find which one holds a given
 * palette.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Localization;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    [Serializable]
    [UseVisualElements]
    public class TypedPalettes : IUnique
    {
        /// <summary>
        /// Starts as UniqueId.NeedsRegistration rather than a concrete id.
        /// </summary>
        [DtdSerializeField]
        UniqueId _uniqueId = UniqueId.NeedsRegistration;
        [DtdSerializeField]
        PaletteType _paletteType;
        [DtdSerializeField]
        bool _isLockedByDefault;
        [DtdSerializeField]
        LocalizedString _localizedName = new LocalizedString();
        [DtdSerializeField]
        List<VehiclePaintPalette> _paletteIdList = new List<VehiclePaintPalette>();
        
        public UniqueId UniqueId => _uniqueId;
        public PaletteType Type => _paletteType;
        public bool IsLockedByDefault => _isLockedByDefault;
        public LocalizedString LocalizedName => _localizedName;
        public IReadOnlyList<VehiclePaintPalette> PaletteIdList => _paletteIdList;
        
        /// <summary>
        /// Linear scan by UniqueId; returns true if any palette in the group has the id.
        /// </summary>
        public bool IsContainingGivenPalette(UniqueId paletteId)
        {
            foreach(VehiclePaintPalette paintPalette in _paletteIdList)
            {
                if (paintPalette.UniqueId == paletteId)
                {
                    return true;
                }
            }
            
            return false;
        }
        
        /// <summary>
        /// Returns the first palette with the id. On a miss the out value is reset to null, so a
        /// caller looping over several groups ends with null after a full miss.
        /// </summary>
        public bool TryGetVehiclePaintPalette(UniqueId paletteId, out VehiclePaintPalette vehiclePaintPalette)
        {
            foreach(VehiclePaintPalette paintPalette in _paletteIdList)
            {
                if (paintPalette.UniqueId == paletteId)
                {
                    vehiclePaintPalette =  paintPalette;
                    
                    return true;
                }
            }
            
            vehiclePaintPalette = null;
            
            return false;
        }

        /// <summary>
        /// Constructor comes first and has value 0, so it is the value of any field of this type
        /// left uninitialized, such as the configuration extension's default palette type.
        /// </summary>
        public enum PaletteType
        {
            Constructor, //Unique constructor's colors
            Matte,
            Metallic,
            Special,
            Standard
        }
    }
}
