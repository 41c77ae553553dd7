/*
 * Resolves a vehicle paint palette by unique id: the base class lookup runs first, and when it
 * finds nothing, the palettes listed in the vehicle catalog's GCU3 configuration extension are
 * searched instead.
 */
namespace Drasario.GCU3.Actor.VehicleActor
{
    using Drasario.Core;
    using Drasario.Core.FileSystem;
    using Drasario.Racing.Catalogs;
    using Drasario.Racing.Vehicle.Save;
    using Drasario.GCU3.Catalogs;
    using System.Collections.Generic;
    public sealed class GCU3VehicleActorPaint : Drasario.Racing.Actor.VehicleActor.VehicleActorPaint
    {
        public GCU3VehicleActorPaint(Drasario.Racing.Catalogs.VehicleModel vehicleModel, Drasario.Racing.Vehicle.Save.VehiclePaintSaveData paintSaveData)
            : base(vehicleModel, paintSaveData)
        {
        }
        /// <summary>
        /// A palette the base lookup finds is returned as is; the catalog search below only runs
        /// when the base lookup returns null.
        /// </summary>
        protected override Drasario.Racing.Catalogs.VehiclePaintPalette RetrieveVehiclePaintPalette(Drasario.Racing.Catalogs.VehicleModel vehicleModel, Drasario.Core.UniqueId vehiclePaintPaletteUID)
        {
            VehiclePaintPalette paintPalette = base.RetrieveVehiclePaintPalette(vehicleModel, vehiclePaintPaletteUID);
            if(paintPalette != null)
            {
                return paintPalette;
            }

            // Reads the typed palette groups from the VehicleCatalog held by the scene's
            // DatabaseManager, through its GCU3 configuration extension.
            IReadOnlyList<TypedPalettes> typedPalettes = BaseSceneSingleton<DatabaseManager, SingletonNotAutoCreatable>.Instance.GetCatalog<VehicleCatalog>().Data.Configuration.GetExtension<GCU3VehicleCatalogConfigurationExtension>().TypedPalettes; 
            // Groups and their palettes are walked in list order, and the first palette whose
            // UniqueId matches is returned.
            foreach(TypedPalettes typedPalette in typedPalettes)
            {
                foreach(VehiclePaintPalette vehiclePalette in typedPalette.PaletteIdList)
                {
                    if(vehiclePalette.UniqueId == vehiclePaintPaletteUID)
                    {
                        return vehiclePalette;
                    }
                }
            }

            // Null when neither the base lookup nor any typed palette group knows the id.
            return null;
        }
    }
}
