/*
 * Finds a display name for a paint or palette id. It first searches the typed palettes of the
 * catalog's GCU3 configuration, then the paints of each vehicle description, and returns the first
 * hit. The localized name is preferred, with the object's ToString used when that is null or
 * whitespace; when nothing matches, an error is logged and an empty string is returned.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Vehicle
{
    public static class GCU3VehiclePaintNameHelper
    {
        public static string ComputeVehiclePaintPaletteFromId(in UniqueId vehiclePaintPaletteId)
        {
            var vehicleCatalog = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<VehicleCatalog>();
            var typedPalettes = vehicleCatalog.Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>().TypedPalettes;
            foreach (var typedPalette in typedPalettes)
            {
                if (typedPalette.TryGetVehiclePaintPalette(vehiclePaintPaletteId, out var vehiclePaintPalette))
                {
                    var vehiclePaintName = vehiclePaintPalette.GetLocalizedName();
                    return vehiclePaintName.IsNullOrWhiteSpace()? vehiclePaintPalette.ToString() : vehiclePaintName;
                }
            }

            // Reached only when no typed palette holds the id; descriptions are scanned in catalog
            // order.
            foreach (var vehicleDescription in vehicleCatalog.Data.Descriptions)
            {
                if ( vehicleDescription.TryGetPaint(vehiclePaintPaletteId, out var paint))
                {
                    var vehiclePaintName = paint.GetLocalizedName();
                    return vehiclePaintName.IsNullOrWhiteSpace()? paint.ToString() : vehiclePaintName;
                }
            }

            IDrasarioLogger.LogError<GCU3Tags.UI>(nameof(GCU3VehiclePaintNameHelper), $"Could not retrieve paint name for paint id : {vehiclePaintPaletteId}.");
            return string.Empty;
        }

    }
}
