// The vehicle catalogs' data in Database.db: the free play's two vehicles (RaceSelection.Vehicles), each with its
// one model (tagged with the dealer's car group) and its extensions (no downloadable content unlocks it), and the catalog's
// configuration; the part types (none: the models have no part) and the paints (none,
// and the configuration with no paint zone and no shader applier).
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class VehicleData
    {
        public const int Configuration = 5000;

        /// <summary>The car group of the dealer's cars (the story's first chapter unlocks it): a tag of each model.</summary>
        public const int StarterGroup = 5900;

        /// <summary>Each vehicle's model: its name and the localization key of its name.</summary>
        private static readonly (string name, string key)[] Models = { ("Roadster", "VEHICLE_ROADSTER"), ("Coupe", "VEHICLE_COUPE") };

        public static Fields Data()
        {
            var vehicles = new object[RaceSelection.Vehicles.Length];
            for (int i = 0; i < vehicles.Length; i++)
            {
                vehicles[i] = Description("Drasario.Racing.Catalogs.VehicleDescription", ("_uniqueId", RaceSelection.Vehicles[i].vehicle),
                    ("_vehicleGraphics", F(("_hierarchyAddressableReference", VehicleModels.Hierarchy(RaceSelection.Vehicles[i].vehicle)))),
                    ("_vehicleModels", new object[] { F(("_uniqueId", RaceSelection.Vehicles[i].model), ("_name", Models[i].name),
                        ("_localizedName", F(("_identifier", Models[i].key))),
                        ("_tagCollection", F(("_tags", new object[] { F(("_uniqueId", StarterGroup)) })))) }));
                Set(vehicles[i], ("_managedExtensions", New("Drasario.Core.FileSystem.DescriptionExtensionsList",
                    ("_extensions", new[] { New("Drasario.GCU3.Vehicle.DLCVehicleDescriptionExtension") }))));
            }
            return CatalogData(vehicles, Description("Drasario.Racing.Catalogs.VehicleCatalogConfigurationDescription", ("_uniqueId", Configuration),
                ("_tagCollection", F(("_tags", new object[] { F(("_uniqueId", StarterGroup), ("_name", "Starter")) })))));
        }

        public static Fields PartTypes() => CatalogData(new object[0]);

        public static Fields Paints() => CatalogData(new object[0], Description("Drasario.Racing.Catalogs.VehiclePaintsConfigurationDescription"));
    }
}
