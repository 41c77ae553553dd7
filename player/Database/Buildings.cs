// The building catalog's data in Database.db: one tab of the shop's building selection (Workshops), its one group
// (the part workshops) and its blueprint, the part workshop (2 by 2 cells, one instance, one rank, its prefab a
// blank part workshop, its rank's graphics blank too, player/Career/ShopBuildings.cs); the rank's price is in the item prices (Career.Prices).
// Beside it, not listed in the selection: the race building's group and blueprint (1 by 1 cell, no passive, its prefab the blank race
// selection building; the race selection's map names it), which France's shop holds from its default layout.
using static Drasario.Player.DatabaseFile;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class BuildingData
    {
        public const int PartWorkshopGroup = 9101, PartWorkshop = 9111, PartWorkshopRank = 9112, RaceGroup = 9201, RaceBuilding = 9211, RaceBuildingRank = 9212;
        /// <summary>The catalog's categories of the part workshops and of the race building (BuildingCategory.PartShop, RaceSelection).</summary>
        public const int PartShop = 0, RaceSelection = 11;

        public static Fields Data() => CatalogData(
            new[] { Description("Drasario.GCU3.Catalogs.BuildingGroupDescription", ("_uniqueId", PartWorkshopGroup), ("_editorName", "Part workshops"),
                ("_category", PartShop), ("_categoryLocalizedName", F(("_identifier", "BUILDING_CATEGORY_PARTSHOP"))),
                ("_buildingBlueprints", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRanked", ("_uniqueID", PartWorkshop),
                    ("_name", "PartWorkshop"), ("_localizedName", F(("_identifier", "BUILDING_PARTWORKSHOP"))), ("_category", PartShop),
                    ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.PartWorkshopPath)))), ("_sizeX", 2), ("_sizeZ", 2),
                    ("_buildingInstancesLimit", 1), ("_ranks", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRank",
                        ("_uniqueId", PartWorkshopRank), ("_name", "PartWorkshop_1"), ("_maxPartLevel", 0), ("_localizedName", F(("_identifier", "BUILDING_PARTWORKSHOP"))),
                        ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.PartWorkshopGraphicsPath))))) })) })),
                Description("Drasario.GCU3.Catalogs.BuildingGroupDescription", ("_uniqueId", RaceGroup), ("_editorName", "Race"), ("_category", RaceSelection),
                ("_buildingBlueprints", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRanked", ("_uniqueID", RaceBuilding),
                    ("_name", "RaceBuilding"), ("_localizedName", F(("_identifier", "BUILDING_RACE"))), ("_category", RaceSelection),
                    ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.RaceBuildingPath)))), ("_sizeX", 1), ("_sizeZ", 1),
                    ("_passivesExtension", New("Drasario.GCU3.Catalogs.PassivesBlueprintExtension")),
                    ("_buildingInstancesLimit", 1), ("_ranks", new object[] { New("Drasario.GCU3.Catalogs.BuildingBlueprintRank",
                        ("_uniqueId", RaceBuildingRank), ("_name", "RaceBuilding_1"), ("_localizedName", F(("_identifier", "BUILDING_RACE"))),
                        ("_buildingReference", F(("_assetGUID", Guid(Career.ShopBuildings.PartWorkshopGraphicsPath))))) })) })) },
            Description("Drasario.GCU3.Catalogs.BuildingConfigurationDescription", ("_dockableCategories", new object[] { PartShop }),
                ("_inventoryDisplayOrder", new object[] { New("Drasario.GCU3.Catalogs.BuildingGroupsPerTab",
                    ("_localizedTabTitle", F(("_identifier", "BUILDING_TAB_WORKSHOPS"))), ("_buildingGroupsList", new object[] { PartWorkshopGroup })) })));
    }
}
