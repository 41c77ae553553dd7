// The vehicle catalogs' data in Database.db: the free play's two vehicles (RaceSelection.Vehicles), each with its
// name, year, nationality and trivia (its bio), its two weight reductions (stock and light), its one model (tagged with
// the dealer's car group) and its physics description (VehiclePhysicsData), the traffic's vehicle (Traffic), and the
// catalog's configuration (with the nationality, French, the one vehicle category, of every vehicle, and the dealer's car
// group); the part types (the weight reduction) and the paints (three, each a color of the vehicle paint's settings; the
// configuration with one paint zone, the body, painted by the vehicle paint's shader applier); each vehicle with a palette
// of each paint in the body's zone, its model taking the first as its default.
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class VehicleData
    {
        public const int Configuration = 5000, Category = 5201, WeightReduction = 5301, Nationality = 5302;

        /// <summary>The car group of the dealer's cars (the story's first chapter unlocks it): a tag of each model.</summary>
        public const int StarterGroup = 5900;

        /// <summary>Each vehicle's model: its name and the localization key of its name (and of its trivia, the key's
        /// _TRIVIA), and the vehicle's year.</summary>
        private static readonly (string name, string key, string year)[] Models = { ("Roadster", "VEHICLE_ROADSTER", "1998"), ("Coupe", "VEHICLE_COUPE", "2004") };

        /// <summary>Each vehicle's physics description (VehiclePhysicsData).</summary>
        private static readonly int[] Physics = { VehiclePhysicsData.Roadster, VehiclePhysicsData.Coupe };

        public static Fields Data()
        {
            var vehicles = new object[RaceSelection.Vehicles.Length];
            for (int i = 0; i < vehicles.Length; i++)
            {
                vehicles[i] = Description("Drasario.Racing.Catalogs.VehicleDescription", ("_uniqueId", RaceSelection.Vehicles[i].vehicle),
                    ("_vehicleGraphics", F(("_hierarchyAddressableReference", VehicleModels.Hierarchy(RaceSelection.Vehicles[i].vehicle)))),
                    ("_vehicleGameplay", F(("_name", Models[i].name), ("_year", Models[i].year), ("_nationalityId", Nationality))), ("_parts", PartsOf(RaceSelection.Vehicles[i].vehicle)),
                    ("_paints", Palettes(i)), ("_vehicleModels", new object[] { F(("_uniqueId", RaceSelection.Vehicles[i].model), ("_name", Models[i].name),
                        ("_localizedName", F(("_identifier", Models[i].key))), ("_defaultPaintPolicy", "First"),
                        ("_tagCollection", F(("_tags", new object[] { F(("_uniqueId", StarterGroup)) })))) }),
                    ("_vehiclePhysics", New("Drasario.Racing.Catalogs.VehiclePhysics", ("_physicsDescriptionId", Physics[i]))));
                // Its extensions that the race reads: its dashboard (none: a default reference) and its gearbox's type; the
                // car dealer's: its downloadable content (none unlocks it); and the car card's bio's: its trivia.
                Set(vehicles[i], ("_managedExtensions", New("Drasario.Core.FileSystem.DescriptionExtensionsList", ("_extensions", new[] {
                    New("Drasario.GCU3.Vehicle.DashboardVehicleDescriptionExtension"), New("Drasario.GCU3.Vehicle.GearboxTypeVehicleDescriptionExtension"),
                    New("Drasario.GCU3.Vehicle.DLCVehicleDescriptionExtension"),
                    New("Drasario.GCU3.Vehicle.TriviaVehicleDescriptionExtension", ("_loreText", F(("_identifier", Models[i].key + "_TRIVIA")))) }))));
            }
            // The configuration's nationality (the vehicles', French) and its GCU3 extension: the one vehicle category (every vehicle's, from an IP of 0).
            return CatalogData(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Append(vehicles, Traffic.VehicleDescription())), Set(Description("Drasario.Racing.Catalogs.VehicleCatalogConfigurationDescription", ("_uniqueId", Configuration),
                ("_nationalityList", new object[] { F(("_uniqueId", Nationality), ("_name", F(("_identifier", "NATIONALITY_FRENCH"))), ("_editorName", "French")) }),
                ("_tagCollection", F(("_tags", new object[] { F(("_uniqueId", StarterGroup), ("_name", "Starter")) })))),
                ("_managedExtensions", New("Drasario.Core.FileSystem.DescriptionExtensionsList", ("_extensions", new[] {
                    New("Drasario.GCU3.Catalogs.GCU3VehicleCatalogConfigurationExtension", ("_categories", new[] {
                        New("Drasario.GCU3.Catalogs.VehicleCategory", ("_uniqueId", Category), ("_name", "Open"), ("_vehicleIP", 0f)) })) })))));
        }

        /// <summary>The one part type, the weight reduction (a performance part: at level 1 it reduces the body's mass fully).</summary>
        public static Fields PartTypes() => CatalogData(new[] { Description("Drasario.Racing.Catalogs.VehiclePartTypeDescription", ("_uniqueId", WeightReduction),
            ("_name", "WeightReduction"), ("_playerInteractions", New("Drasario.Racing.Catalogs.VehiclePartTypePlayerInteractions", ("_localizedNameKey", "PART_TYPE_WEIGHT_REDUCTION"))),
            ("_dynamicInfluences", New("Drasario.Racing.Catalogs.VehiclePartTypeDynamicInfluences", ("_vehiclePartTypeInfluences", F(("_levelCount", 2),
                ("_influences", new object[] { F(("_characteristic", "BodyMassReduction"), ("_influences", new[] { 0f, 1f })) })))))) });

        /// <summary>A vehicle's weight reductions: its stock one (level 0, fitted by default) and its lightened one (level 1).</summary>
        public static int[] Parts(int vehicle) => new[] { vehicle * 10 + 300, vehicle * 10 + 301 };

        private static object[] PartsOf(int vehicle)
        {
            int[] ids = Parts(vehicle);
            return new object[] { F(("_uniqueId", ids[0]), ("_name", "StockBody"), ("_localizedName", F(("_identifier", "PART_STOCK_BODY"))), ("_partTypeId", WeightReduction), ("_level", 0)),
                F(("_uniqueId", ids[1]), ("_name", "LightBody"), ("_localizedName", F(("_identifier", "PART_LIGHT_BODY"))), ("_partTypeId", WeightReduction), ("_level", 1)) };
        }

        public const int BodyZone = 7501, PaintApplier = 7502;

        /// <summary>The paints: each its name, its localization key and its color.</summary>
        private static readonly (string name, string key, UnityEngine.Color color)[] PaintColors =
            { ("Red", "PAINT_RED", new UnityEngine.Color(0.8f, 0.1f, 0.1f)), ("Blue", "PAINT_BLUE", new UnityEngine.Color(0.1f, 0.2f, 0.8f)), ("White", "PAINT_WHITE", UnityEngine.Color.white) };

        /// <summary>The paint's id (7511 on).</summary>
        public static int Paint(int paint) => 7511 + paint;

        /// <summary>A vehicle's palette of a paint (7521 on for the first vehicle, 7531 on for the second).</summary>
        public static int Palette(int vehicle, int paint) => 7521 + 10 * vehicle + paint;

        /// <summary>The vehicle's palettes: each paint alone in the body's zone.</summary>
        private static object[] Palettes(int vehicle) => System.Array.ConvertAll(PaintColors, p => (object)F(("_uniqueId", Palette(vehicle, System.Array.IndexOf(PaintColors, p))),
            ("_localizedName", F(("_identifier", p.key))), ("_editionName", p.name),
            ("_zonedPaints", new object[] { New("Drasario.Racing.Catalogs.VehicleZonedPaint", ("_zoneUniqueId", BodyZone), ("_paintDescriptionUniqueId", Paint(System.Array.IndexOf(PaintColors, p)))) })));

        /// <summary>The paints (each with its extension that the dealer reads: not excluded from the random selection) and the
        /// configuration: the body's zone and its shader applier (the vehicle paint's, on the materials named with "Paint").</summary>
        public static Fields Paints() => CatalogData(System.Array.ConvertAll(PaintColors, p => Set(Description("Drasario.Racing.Catalogs.VehiclePaintsDescription",
                ("_uniqueId", Paint(System.Array.IndexOf(PaintColors, p))), ("_name", p.name), ("_paintSettings", New("Drasario.GCU3.Racing.Catalogs.GCU3VehiclePaintSettings", ("_baseColor", p.color)))),
                ("_managedExtensions", New("Drasario.Core.FileSystem.DescriptionExtensionsList", ("_extensions", new[] { New("Drasario.GCU3.Vehicle.ExcludedFromRandomSelectionPaintDescriptionExtension") }))))),
            Description("Drasario.Racing.Catalogs.VehiclePaintsConfigurationDescription",
                ("_shaderAppliers", new[] { New("Drasario.GCU3.Racing.Catalogs.GCU3ShaderApplier_VehiclePaint", ("_uniqueId", PaintApplier), ("_name", "VehiclePaint"), ("_materialKeyword", "Paint")) }),
                ("_paintZones", new[] { New("Drasario.Racing.Catalogs.VehiclePaintZone", ("_uniqueId", BodyZone), ("_name", "Body"), ("_localizedName", F(("_identifier", "PAINT_ZONE_BODY"))),
                    ("_shaderApplierUniqueId", PaintApplier)) })));
    }
}
