// The vehicle catalog's data in Database.db: the free play's two vehicles (RaceSelection.Vehicles), each with its
// one model, and the catalog's configuration.
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class VehicleData
    {
        public const int Configuration = 5000;

        /// <summary>Each vehicle's model: its name and the localization key of its name.</summary>
        private static readonly (string name, string key)[] Models = { ("Roadster", "VEHICLE_ROADSTER"), ("Coupe", "VEHICLE_COUPE") };

        public static Fields Data()
        {
            var vehicles = new object[RaceSelection.Vehicles.Length];
            for (int i = 0; i < vehicles.Length; i++)
            {
                vehicles[i] = Description("Drasario.Racing.Catalogs.VehicleDescription", ("_uniqueId", RaceSelection.Vehicles[i].vehicle),
                    ("_vehicleModels", new object[] { F(("_uniqueId", RaceSelection.Vehicles[i].model), ("_name", Models[i].name),
                        ("_localizedName", F(("_identifier", Models[i].key)))) }));
            }
            return CatalogData(vehicles, Description("Drasario.Racing.Catalogs.VehicleCatalogConfigurationDescription", ("_uniqueId", Configuration)));
        }
    }
}
