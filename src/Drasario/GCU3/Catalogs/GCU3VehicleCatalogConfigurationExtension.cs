/*
 * Extends the vehicle catalog configuration with vehicle categories and groups of paint palettes,
 * and answers lookups over them. Every lookup is a linear scan that returns the first match in
 * list order, so the order of the serialized lists decides which entry wins when several qualify.
 * Palette lookups go through each TypedPalettes group's own search methods.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    public sealed class GCU3VehicleCatalogConfigurationExtension : IDescriptionExtension<VehicleCatalogConfigurationDescription>
    {
        //--------------------------------------------------------------------------------------------------------------
#region Attributes
        //--------------------------------------------------------------------------------------------------------------
        
        [DtdSerializeField]
        List<VehicleCategory> _categories = new List<VehicleCategory>();
        [DtdSerializeField]
        List<TypedPalettes> _typedPalettes = new List<TypedPalettes>();
        /// <summary>
        /// Left uninitialized, this holds the enum's first member, Constructor.
        /// </summary>
        [DtdSerializeField]
        [Tooltip("If a [Palette] is not referenced in the [TypedPalettes] list, it will be of this default type.")]
        TypedPalettes.PaletteType _defaultPaletteType;

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------

        //--------------------------------------------------------------------------------------------------------------
#region Properties
        //--------------------------------------------------------------------------------------------------------------

        public IReadOnlyList<VehicleCategory> Categories => _categories;
        
        public IReadOnlyList<TypedPalettes> TypedPalettes => _typedPalettes;

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
        
        //--------------------------------------------------------------------------------------------------------------
#region Methods
        //--------------------------------------------------------------------------------------------------------------

        public bool TryGetVehicleCategory(UniqueId vehicleCategoryId, out VehicleCategory vehicleCategory)
        {
            // Returns the first category with the id, so later duplicates are never returned. On a
            // miss the out value is null.
            foreach(VehicleCategory element in _categories)
            {
                if (element.UniqueId == vehicleCategoryId)
                {
                    vehicleCategory = element;

                    return true;
                }
            }
      
            vehicleCategory = null;

            return false;
        }

        /// <summary>
        /// Returns the first category whose threshold is at or below vehicleIP, so the list must
        /// run from highest threshold to lowest for the best category to win. Example: thresholds
        /// 500, 300, 0 with vehicleIP 350 give the 300 category, but in the order 0, 300, 500 the
        /// same vehicle gets the 0 category. A vehicleIP below every threshold returns false.
        /// </summary>
        public bool TryGetVehicleCategory(float vehicleIP, out VehicleCategory vehicleCategory)
        {
            vehicleCategory = null;

            foreach (var element in _categories)
            {
                if (element.VehicleIP <= vehicleIP)
                {
                    vehicleCategory = element;
                    
                    return true;
                }
            }

            vehicleCategory = null;

            return false;
        }

        public bool TryGetTypedPalettesFromPaletteId(UniqueId paletteId, out TypedPalettes typedPalettes)
        {
            typedPalettes = null;

            foreach (TypedPalettes t in _typedPalettes)
            {
                if (!t.IsContainingGivenPalette(paletteId)) continue;
                
                typedPalettes = t;

                return true;
            }

            // Reached only when no group holds the palette. The out value is set to the group of
            // the default palette type if one exists, yet the method still returns false, so
            // callers may use the out value as a fallback after a false result.
            if (TryFindTypedPaletteOfGivenType(_defaultPaletteType, out TypedPalettes defaultTypedPalettes))
                typedPalettes = defaultTypedPalettes;
            
            return false;
        }

        public bool TryGetPaintPalettesFromPaletteId(UniqueId paletteId, out VehiclePaintPalette vehiclePaintPalette)
        {
            vehiclePaintPalette = null;

            foreach (var typedPalettes in _typedPalettes)
            {
                // The first group holding the palette wins. A failed try leaves the out value
                // null, so a miss over every group returns false with null.
                if (typedPalettes.TryGetVehiclePaintPalette(paletteId, out vehiclePaintPalette))
                    return true;
            }

            return false;
        }

        public bool TryFindTypedPaletteOfGivenType(TypedPalettes.PaletteType type, out TypedPalettes typedPalette)
        {
            // Returns the first group of the type; any other groups of the same type are never
            // returned here.
            foreach (TypedPalettes element in _typedPalettes)
            {
                if (element.Type == type)
                {
                    typedPalette = element;

                    return true;
                }
            }

            typedPalette = null;

            return false;
        }

        //--------------------------------------------------------------------------------------------------------------
#endregion
        //--------------------------------------------------------------------------------------------------------------
    }
}
