/*
 * Visual score modifier for paint jobs. The caller passes a (flag, VehicleSaveData) tuple. After
 * the flag check, the saved vehicle's paints are scanned for one in the configured zone. The
 * catalog's GCU3 configuration extension maps that paint to its typed palette group. The
 * computation applies when that group's type is listed, and otherwise the result is 0.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.Racing.Catalogs;
using Drasario.Racing.Vehicle.Save;
using Drasario.Serialization;

namespace Drasario.GCU3.Game
{
    [UseVisualElements]
    public class ModifierVisualScorePaints : IValueModifierPassive
    {
        /// <summary>
        /// Only paints whose zone id equals this value are examined.
        /// </summary>
        [DtdSerializeField]
        [UniqueIdLinker(typeof(VehiclePaintZone))]
        private UniqueId _zoneUniqueId = UniqueId.Invalid;
        
        /// <summary>
        /// Palette types that qualify, and a paint in the zone counts when its palette's type is in
        /// this list.
        /// </summary>
        [DtdSerializeField]
        private System.Collections.Generic.List<TypedPalettes.PaletteType> _paletteTypeList =
            new System.Collections.Generic.List<TypedPalettes.PaletteType>();

        private const string VISUAL_SCORE_PASSIVE_FLAG = "VISUAL_SCORE_PASSIVE_FLAG";

        #region IValueModifierPassive Implementation

        public override int GetFlatModification(int currentValue, object optionalObject)
        {
            System.Tuple<string, VehicleSaveData> modifierData;
            if (optionalObject != null &&
                (modifierData = optionalObject as System.Tuple<string, VehicleSaveData>) != null)
            {
                // Returns 0 unless the flag equals the visual score flag, so only that flag string
                // reaches the check.
                if (modifierData.Item1 != VISUAL_SCORE_PASSIVE_FLAG)
                    return 0;
                
                var vehicleCatalog =
                    BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance
                        .GetCatalog<VehicleCatalog>();

                GCU3VehicleCatalogConfigurationExtension gcu3VehicleCatalogConfigurationExtension =
                    vehicleCatalog.Data.Configuration
                        .GetExtension<GCU3VehicleCatalogConfigurationExtension>();

                // This becomes true at the first paint in the zone whose palette type is listed,
                // and the loop stops there.
                bool passiveAffectedApplied = false;

                foreach (VehiclePaintSaveData vehiclePaintSave in modifierData.Item2.PaintsData)
                {
                    if (vehiclePaintSave.ZoneUniqueID != _zoneUniqueId)
                    {
                        continue;
                    }

                    // The applied paint id is translated into the typed palette group it belongs
                    // to through the vehicle catalog configuration.
                    gcu3VehicleCatalogConfigurationExtension.TryGetTypedPalettesFromPaletteId(
                        vehiclePaintSave.AppliedPaintUniqueID, out TypedPalettes typedPalettes);

                    if (_paletteTypeList.Contains(typedPalettes.Type))
                    {
                        passiveAffectedApplied = true;
                        break;
                    }
                }

                // A vehicle with no paints, no paint in the zone, or no listed palette type on
                // those paints returns 0.
                if (!passiveAffectedApplied)
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }

            return MakeFinalComputation(currentValue);
        }

        #endregion
    }
}
