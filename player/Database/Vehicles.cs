// The vehicle catalogs' data in Database.db: the free play's two vehicles (RaceSelection.Vehicles), each with its
// one model and its physics description (VehiclePhysicsData), and the catalog's configuration; the part types (none:
// the models have no part) and the paints (none, and the configuration with no paint zone and no shader applier).
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class VehicleData
    {
        public const int Configuration = 5000;

        /// <summary>Each vehicle's model: its name and the localization key of its name.</summary>
        private static readonly (string name, string key)[] Models = { ("Roadster", "VEHICLE_ROADSTER"), ("Coupe", "VEHICLE_COUPE") };

        /// <summary>Each vehicle's physics description (VehiclePhysicsData).</summary>
        private static readonly int[] Physics = { VehiclePhysicsData.Roadster, VehiclePhysicsData.Coupe };

        public static Fields Data()
        {
            var vehicles = new object[RaceSelection.Vehicles.Length];
            for (int i = 0; i < vehicles.Length; i++)
            {
                vehicles[i] = Description("Drasario.Racing.Catalogs.VehicleDescription", ("_uniqueId", RaceSelection.Vehicles[i].vehicle),
                    ("_vehicleModels", new object[] { F(("_uniqueId", RaceSelection.Vehicles[i].model), ("_name", Models[i].name),
                        ("_localizedName", F(("_identifier", Models[i].key)))) }),
                    ("_vehiclePhysics", New("Drasario.Racing.Catalogs.VehiclePhysics", ("_physicsDescriptionId", Physics[i]))));
            }
            return CatalogData(vehicles, Description("Drasario.Racing.Catalogs.VehicleCatalogConfigurationDescription", ("_uniqueId", Configuration)));
        }

        public static Fields PartTypes() => CatalogData(new object[0]);

        public static Fields Paints() => CatalogData(new object[0], Description("Drasario.Racing.Catalogs.VehiclePaintsConfigurationDescription"));
    }
}
