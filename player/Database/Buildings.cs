// The building catalog's data in Database.db: one tab of the shop's building selection (Workshops), its one group
// (the part workshops) and its blueprint, the part workshop (2 by 2 cells, one instance, two ranks: parts up to level 0,
// then 1; its first engineer's passive, CarDealerData.WeightBoost; its prefab a blank part workshop, its ranks' graphics blank too,
// player/Career/ShopBuildings.cs); the ranks' prices are in the item prices (Career.Prices).
// Beside it, not listed in the selection: the race building's group and blueprint (1 by 1 cell, no passive, its prefab the blank race
// selection building; the race selection's map names it), and the car dealer building's (the same, its prefab the blank car dealer
// building), and the parking's (a car dock, 1 by 1 cell, its prefab a blank parking), which France's shop holds from its default layout.
// The engineer catalog: one engineer, its outfits in France and in Japan a blank body (player/Career/ShopBuildings.cs).
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class BuildingData
    {
        public const int PartWorkshopGroup = 9101, PartWorkshop = 9111, PartWorkshopRank = 9112, PartWorkshopRank2 = 9113, RaceGroup = 9201, RaceBuilding = 9211, RaceBuildingRank = 9212,
            CarDealerGroup = 9401, CarDealerBuilding = 9411, CarDealerBuildingRank = 9412, Engineer = 9501, ParkingGroup = 9601, Parking = 9611, ParkingRank = 9612;
        /// <summary>The catalog's categories of the part workshops (body parts: BuildingCategory.GarageBody, a workshop that the
        /// quick navigation counts), of the race building (RaceSelection), the car dealer building's and the parking's (CarPark).</summary>
        public const int GarageBody = 14, RaceSelection = 11, CarDealer = 16, CarPark = 1;

        public static Fields Data() => CatalogData(
            new[] { Description("Drasario.GCU3.Catalogs.BuildingGroupDescription", ("_uniqueId", PartWorkshopGroup), ("_editorName", "Part workshops"),
                ("_category", GarageBody), ("_categoryLocalizedName", F(("_identifier", "BUILDING_CATEGORY_PARTSHOP"))),
                ("_buildingBlueprints", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRanked", ("_uniqueID", PartWorkshop),
                    ("_name", "PartWorkshop"), ("_localizedName", F(("_identifier", "BUILDING_PARTWORKSHOP"))), ("_category", GarageBody),
                    ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.PartWorkshopPath)))), ("_sizeX", 2), ("_sizeZ", 2),
                    ("_passivesExtension", New("Drasario.GCU3.Catalogs.PassivesBlueprintExtension", ("_passiveDataList", new object[] {
                        New("Drasario.GCU3.Catalogs.PassivesBlueprintExtension+PassiveData", ("_level", 1), ("_passiveId", CarDealerData.WeightBoost)) }))),
                    ("_buildingInstancesLimit", 1), ("_ranks", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRank",
                        ("_uniqueId", PartWorkshopRank), ("_name", "PartWorkshop_1"), ("_maxPartLevel", 0), ("_localizedName", F(("_identifier", "BUILDING_PARTWORKSHOP"))),
                        ("_localizedUpgradeText", F(("_identifier", "BUILDING_PARTWORKSHOP_1_UPGRADE"))),
                        ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.PartWorkshopGraphicsPath))))),
                    New("Drasario.GCU3.Catalogs.BuildingBlueprintRank", ("_uniqueId", PartWorkshopRank2), ("_name", "PartWorkshop_2"), ("_rankIndex", 1), ("_maxPartLevel", 1),
                        ("_localizedName", F(("_identifier", "BUILDING_PARTWORKSHOP_2"))), ("_localizedUpgradeText", F(("_identifier", "BUILDING_PARTWORKSHOP_2_UPGRADE"))),
                        ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.PartWorkshopGraphics2Path))))) })) })),
                Description("Drasario.GCU3.Catalogs.BuildingGroupDescription", ("_uniqueId", RaceGroup), ("_editorName", "Race"), ("_category", RaceSelection),
                ("_buildingBlueprints", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRanked", ("_uniqueID", RaceBuilding),
                    ("_name", "RaceBuilding"), ("_localizedName", F(("_identifier", "BUILDING_RACE"))), ("_category", RaceSelection),
                    ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.RaceBuildingPath)))), ("_sizeX", 1), ("_sizeZ", 1),
                    ("_passivesExtension", New("Drasario.GCU3.Catalogs.PassivesBlueprintExtension")),
                    ("_buildingInstancesLimit", 1), ("_ranks", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRank",
                        ("_uniqueId", RaceBuildingRank), ("_name", "RaceBuilding_1"), ("_localizedName", F(("_identifier", "BUILDING_RACE"))),
                        ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.PartWorkshopGraphicsPath))))) })) })),
                Description("Drasario.GCU3.Catalogs.BuildingGroupDescription", ("_uniqueId", CarDealerGroup), ("_editorName", "Car dealer"), ("_category", CarDealer),
                ("_buildingBlueprints", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRanked", ("_uniqueID", CarDealerBuilding),
                    ("_name", "CarDealerBuilding"), ("_localizedName", F(("_identifier", "BUILDING_CARDEALER"))), ("_category", CarDealer),
                    ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.CarDealerBuildingPath)))), ("_sizeX", 1), ("_sizeZ", 1),
                    ("_passivesExtension", New("Drasario.GCU3.Catalogs.PassivesBlueprintExtension")),
                    ("_buildingInstancesLimit", 1), ("_ranks", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRank",
                        ("_uniqueId", CarDealerBuildingRank), ("_name", "CarDealerBuilding_1"), ("_localizedName", F(("_identifier", "BUILDING_CARDEALER"))),
                        ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.PartWorkshopGraphicsPath))))) })) })),
                Description("Drasario.GCU3.Catalogs.BuildingGroupDescription", ("_uniqueId", ParkingGroup), ("_editorName", "Parking"), ("_category", CarPark),
                ("_buildingBlueprints", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRanked", ("_uniqueID", Parking),
                    ("_name", "Parking"), ("_localizedName", F(("_identifier", "BUILDING_PARKING"))), ("_category", CarPark),
                    ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.ParkingPath)))), ("_sizeX", 1), ("_sizeZ", 1),
                    ("_passivesExtension", New("Drasario.GCU3.Catalogs.PassivesBlueprintExtension")),
                    ("_buildingInstancesLimit", 1), ("_ranks", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRank",
                        ("_uniqueId", ParkingRank), ("_name", "Parking_1"), ("_localizedName", F(("_identifier", "BUILDING_PARKING"))),
                        ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.PartWorkshopGraphicsPath))))) })) })) },
            Description("Drasario.GCU3.Catalogs.BuildingConfigurationDescription", ("_dockableCategories", new object[] { GarageBody, CarPark }),
                ("_inventoryDisplayOrder", new object[] { New("Drasario.GCU3.Catalogs.BuildingGroupsPerTab",
                    ("_localizedTabTitle", F(("_identifier", "BUILDING_TAB_WORKSHOPS"))), ("_buildingGroupsList", new object[] { PartWorkshopGroup })) })));

        public static Fields Engineers() => CatalogData(new[] { Description("Drasario.GCU3.Catalogs.EngineerDescription", ("_uniqueId", Engineer),
            ("_editionName", "Engineer"), ("_countryOutfits", new object[] { F(("_country", CountryData.France),
                ("_bodyPrefab", F(("_assetGUID", Guid(Career.ShopBuildings.EngineerPath))))), F(("_country", CountryData.Japan),
                ("_bodyPrefab", F(("_assetGUID", Guid(Career.ShopBuildings.EngineerPath))))) })) });
    }
}
