// France's performance shop scene (France, the country's scene), and Japan's (Japan), the same, built in code as its file would hold it: the
// PerformanceShop game mode with its modules' parameters (the menus and previews it shares with the title screen by the
// GUIDs of their paths, the race selection's with the travel's confirmation title, the others each an asset in its plainest form), its settings (the camera handler, the camera's
// confinement), and the prefabs its modules load. Art is blank.
using UnityEngine;
using UnityEngine.StandIn;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Career
{
    public static class PerformanceShop
    {
        private const string Prefabs = "Assets/GCU3/Prefabs/PerformanceShop/";

        /// <summary>The performance shop game mode (GCU3SpecificGameModes.PerformanceShop).</summary>
        public static readonly Fields Mode = F(("_internalValue", 41));

        /// <summary>The shop's grid: 4 by 4 cells, each bought, with no floor.</summary>
        public const int GridSize = 4;

        public static object[] GridCells()
        {
            var rows = new object[GridSize];
            for (int i = 0; i < GridSize; i++)
            {
                var cells = new object[GridSize];
                for (int j = 0; j < GridSize; j++) cells[j] = New("GTSProfile.GTSGridCellProfile", ("_purchased", true));
                rows[i] = F(("_cellProfiles", cells));
            }
            return rows;
        }

        public static void Register()
        {
            Engine.RegisterScene("Assets/GCU3/Scenes/PerformanceShops/France.unity", scene => Build());
            Engine.RegisterScene("Assets/GCU3/Scenes/PerformanceShops/Japan.unity", scene => Build());
        }

        private static void Build()
        {
            GameObject modeObject = Obj("PerformanceShopGameMode");
            // Its warehouse (its menus hidden until shown) and its legacy menus, hidden until shown.
            GameObject warehouse = Obj("Warehouse", modeObject.transform);
            Component warehouseScript = Add(warehouse, "Drasario.GCU3.Game.PerformanceShop.Warehouse",
                ("_warehouseMenu", Hidden(warehouse, "Drasario.UI.UIWarehouseMenu")), ("_warehouseDiscardMenu", Hidden(warehouse, "Drasario.GCU3.Game.PerformanceShop.UIWarehouseDiscardMenu")));
            Component mode = AddWired(modeObject, "Drasario.GCU3.Game.PerformanceShop.PerformanceShopGameMode", 1,
                ("_warehouse", warehouseScript), ("_grid", F(("_gridCellLogicPrefab", Engine.CreatePrefab("GridCellLogic", null)),
                    ("_gridCellGraphicPrefab", Engine.CreatePrefab("GridCellGraphic", null)))), ("_headerUI", Hidden(modeObject, "Drasario.UI.PerformanceShop.UIHeaderMenu")),
                ("_legacyPerfShopGauthIconMenu", Hidden(modeObject, "Drasario.UI.PerformanceShop.LegacyUIPerfShopGauthIconMenu")),
                ("_buildUI", Hidden(modeObject, "Drasario.UI.UIBuildMenu")),
                ("_vehiclePrefab", VehiclePrefab()), ("_vehicleActorAdditionalSettings", VehicleActorAdditionalSettings()),
                ("_mapPreviewModuleParameters", CarDealer.Shared("Drasario.GCU3.GameModes.Modules.MapPreviewModuleParameters", "_mapPreviewPrefabAsset", "MapPreview")),
                ("_optionsMenuModuleParameters", CarDealer.Shared("Drasario.GCU3.GameModes.Common.OptionsMenuModuleParameters", "_optionsMenuPrefabAsset", "OptionsMenusContainer")),
                ("_raceSelectionMenusContainerModuleParameters", CarDealer.Shared("Drasario.GCU3.GameModes.Common.RaceSelectionMenusContainerModuleParameters",
                    "_raceSelectionMenusContainerPrefabAsset", "RaceSelectionMenusContainer")),
                ("_raceVehicleSelectionMenuModuleParameters", CarDealer.Shared("Drasario.GCU3.GameModes.Common.VehicleSelectionMenuModuleParameters",
                    "_vehicleSelectionMenuPrefabAsset", "VehicleSelectionMenu")),
                ("_raceVehiclePreviewModuleParameters", CarDealer.Shared("Drasario.GCU3.GameModes.Modules.VehiclePreviewModuleParameters", "_vehiclePreviewPrefabAsset", "VehiclePreview")),
                ("_modalConfirmMenuModuleParameters", CarDealer.Shared("Drasario.GCU3.GameModes.Common.ModalConfirmMenuModuleParameters", "_modalConfirmMenuModulePrefabAsset", "ModalConfirmMenu")),
                ("_skippableCinematicMenuModuleParameters", CarDealer.Parameters("Drasario.GCU3.GameModes.Common.SkippableCinematicMenuModuleParameters",
                    "_skippableCinematicMenuModulePrefabAsset", "SkippableCinematicMenu", CarDealer.SkippableCinematicMenu, Prefabs)),
                ("_vehicleInteriorViewMenuModuleParameters", CarDealer.Parameters("Drasario.GCU3.GameModes.Common.VehicleInteriorViewMenuModuleParameters",
                    "_vehicleInteriorViewMenuPrefabAsset", "VehicleInteriorViewMenu", CarDealer.VehicleInteriorViewMenu, Prefabs)));
            Set(warehouseScript, ("_perfShop", mode));
            Set(mode,
                ("_performanceShopMenuContainerPrefabAsset", PrefabGuid("PerformanceShopMenuContainer", MenuContainer)),
                ("_performanceShopVehiclePreviewModuleParameters", CarDealer.Parameters("Drasario.GCU3.GameModes.Modules.VehiclePreviewModuleParameters",
                    "_vehiclePreviewPrefabAsset", "PerformanceShopVehiclePreview", root => Add(root, "Drasario.GCU3.GameModes.Modules.VehiclePreview"), Prefabs)),
                ("_performanceShopVehicleSelectionMenuModuleParameters", CarDealer.Parameters("Drasario.GCU3.GameModes.Common.PerformanceShopVehicleSelectionMenuModuleParameters",
                    "_vehicleSelectionMenuPrefabAsset", "PerformanceShopVehicleSelectionMenu", root => RaceSelection.Menu(root, "Drasario.GCU3.UI.PerformanceShopVehicleSelectionMenu", root), Prefabs)),
                ("_buildingPreviewModuleParameters", CarDealer.Parameters("Drasario.GCU3.GameModes.Modules.BuildingPreviewModuleParameters",
                    "_buildingPreviewReference", "BuildingPreview", ShopBuildings.Preview, Prefabs)),
                ("_engineersManagementParameters", CarDealer.Parameters("Drasario.GCU3.Game.PerformanceShop.EngineersManagementModuleParameters",
                    "_engineersAssignementMenuPrefabAsset", "EngineersAssignementMenu", root => ShopBuildings.Templates(RaceSelection.Menu(root, "Drasario.GCU3.UI.EngineersAssignementMenu", root)), Prefabs)),
                ("_raceSelectionDataModuleParameters", Asset("Drasario.GCU3.GameModes.Modules.RaceSelectionDataModuleParameters",
                    ("_travelConfirmTitleLocalizedString", F(("_identifier", "RACESELECTION_TRAVEL_CONFIRM"))))),
                ("_engineersPOIParameters", Asset("Drasario.GCU3.Game.PerformanceShop.EngineersPOIModuleParameters", ("_engineerSpotsDatabase", ShopBuildings.EngineerSpots))),
                ("_upgradeAnimationModuleSettings", CarDealer.Parameters("Drasario.GCU3.GameModes.Modules.PerformanceShopBuildingUpgradeAnimationModuleSettings",
                    "_cinematicGameObjectPrefab", "BuildingUpgradeAnimation", root => CarDealer.Cinematic(root, "Drasario.GCU3.Game.PerformanceShop.BuildingUpgradeAnimation"), Prefabs)));
            // Its other modules' parameters, each an asset in its plainest form.
            for (System.Type t = mode.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (var field in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (typeof(ScriptableObject).IsAssignableFrom(field.FieldType) && !field.FieldType.IsAbstract && field.GetValue(mode) == null)
                        field.SetValue(mode, Asset(field.FieldType.FullName));
                }
            }

            var confinment = (BoxCollider)Add(Obj("CameraConfinment"), "UnityEngine.BoxCollider");
            confinment.size = new Vector3(100, 20, 100);
            confinment.isTrigger = true;
            Add(Obj("PerformanceShopGameModeSettings"), "Drasario.GCU3.Game.PerformanceShop.PerformanceShopGameModeSettings",
                ("_cameraConfinmentCollider", confinment),
                ("_cameraModuleSettings", CarDealer.Parameters("Drasario.GCU3.GameModes.CameraHandlerModuleSettings", "_cameraHandlerPrefabRef", "PerformanceShopCameraHandler",
                    CarDealer.CameraHandler, Prefabs)),
                ("_gridGraphicsParameters", CarDealer.Parameters("Drasario.GCU3.GameModes.PerformanceShop.PerformanceShopGridGraphicsModuleParameters",
                    "_gridGraphicsAssetRef", "PerformanceShopGridGraphics", root => { }, Prefabs)),
                ("_defaultEngineers", new object[0]), ("_entrances", new object[0]));
        }

        /// <summary>The shop's menus, each on a child object of its own with its parts, hidden until shown: the free-roam menu
        /// (aimed by the cursor: its own object is its selectable), the workshop's, the close-up car's, the car drag's, the
        /// edition's and the buildings' placement (the last three aimed by the cursor too), the buildings' selection, the furniture's placement, the car dealer building's, the
        /// workshop upgrade's, the item claim's and the workshops' overview.</summary>
        private static void MenuContainer(GameObject root)
        {
            Add(root, "UnityEngine.Canvas");
            Add(root, "Drasario.GCU3.UI.PerformanceShop.PerformanceShopMenuContainer",
                ("_freeRoamMenu", CarDealer.FreeRoamMenu(Obj("FreeRoamMenu", root.transform, true), "Drasario.GCU3.UI.PerformanceShop.FreeRoamMenu")),
                ("_workshopMenu", ShopBuildings.WorkshopMenu(Menu(root, "Drasario.GCU3.UI.PerformanceShop.PerformanceShopWorkshopMenu"))),
                ("_closeUpCarMenu", Menu(root, "Drasario.GCU3.UI.PerformanceShop.PerformanceShopCloseUpCarMenu")),
                ("_carDragMenu", CarDealer.FreeRoamMenu(Obj("CarDragMenu", root.transform, true), "Drasario.GCU3.Game.PerformanceShop.CarDragMenu")),
                ("_editionMenu", CarDealer.FreeRoamMenu(Obj("EditionMenu", root.transform, true), "Drasario.GCU3.Game.PerformanceShop.EditionMenu")),
                ("_buildingPlacementMenu", CarDealer.FreeRoamMenu(Obj("BuildingPlacementMenu", root.transform, true), "Drasario.GCU3.Game.PerformanceShop.BuildingPlacementMenu")),
                ("_furniturePlacementMenu", Menu(root, "Drasario.GCU3.Game.PerformanceShop.FurniturePlacementMenu")),
                ("_buildingSelectionMenu", ShopBuildings.SelectionMenu(Menu(root, "Drasario.GCU3.Game.PerformanceShop.BuildingSelectionMenu"))),
                ("_carDealerBuildingMenu", ShopBuildings.CarDealerMenu(Menu(root, "Drasario.GCU3.UI.CarDealerBuildingMenu"))),
                ("_performanceShopWorkshopUpgradeMenu", ShopBuildings.Templates(Menu(root, "Drasario.GCU3.UI.PerformanceShop.PerformanceShopWorkshopUpgradeMenu"))),
                ("_itemClaimMenu", Menu(root, "Drasario.GCU3.UI.ItemClaimMenu")),
                ("_workshopsOverviewMenu", ShopBuildings.OverviewMenu(Menu(root, "Drasario.GCU3.UI.PerformanceShop.WorkshopsOverviewMenu"))));
            CarDealer.DecadeTags(root);
        }

        /// <summary>The shop's (and the car dealer's) vehicle actor, with its part opener (its parts to open are art: none).</summary>
        public static Component VehiclePrefab(string name = "PerformanceShopVehicleActor")
        {
            Component actor = ClassicRaceScene.VehiclePrefab(name);
            Add(actor.gameObject, "Drasario.GCU3.Vehicles.PartsOpener.PartOpener", ("_vehicleActor", actor));
            return actor;
        }

        /// <summary>The shop's (and the car dealer's) vehicle actors' settings: their interior view, whose accessor is a prefab that Addressables loads by the
        /// GUID of its path (its cockpit's virtual camera, off until the view starts, and its markers' anchors at the doors).</summary>
        public static ScriptableObject VehicleActorAdditionalSettings(string prefabs = Prefabs)
        {
            string path = prefabs + "VehicleInteriorViewAccessor.prefab";
            Prefab(path, root => ((Component)Get(AddWired(root, "Drasario.GCU3.Vehicle.VehicleInteriorViewAccessor", 1), "_cinemachineVirtualCamera")).gameObject.SetActive(false));
            return Asset("Drasario.GCU3.Vehicle.GCU3VehicleActorAdditionalSettings", ("_vehicleInteriorViewActorModuleParameters",
                Asset("Drasario.GCU3.Vehicle.VehicleInteriorViewActorModuleParameters", ("_vehicleInteriorViewAccessorAR", F(("_assetGUID", Guid(path)))))));
        }

        /// <summary>The database manager's part opener linker: each vehicle model with its parts to open (none).</summary>
        public static ScriptableObject PartOpenerCarLinker() => Asset("Drasario.GCU3.Vehicles.PartsOpener.GCU3PartOpenerCarLinker", ("_partOpenerDatas",
            System.Array.ConvertAll(RaceSelection.Vehicles, v => (object)F(("_modelId", v.model), ("_carPartOpenerParameters", Asset("Drasario.GCU3.Vehicles.PartsOpener.CarPartOpenerParameters"))))));

        /// <summary>The database manager's part groups: the common group only (no name).</summary>
        public static ScriptableObject PartsGroupData() => Asset("Drasario.GCU3.Vehicle.VehiclePartsGroupData", ("_commonVehiclePartsGroup", F(("_vehicleParts", new object[0]))),
            ("_vehiclePartsGroup", new object[0]));

        /// <summary>The parts sold in each country's shop: France's, the weight reduction's level 1, from the workshop's first level (0).</summary>
        public static ScriptableObject PartAvailablePerCountry() => Asset("Drasario.GCU3.GameModes.PerformanceShop.PartAvailablePerCountry", ("_countryParts", new object[] {
            F(("CountryId", CountryData.France), ("AvailablePartTypes", new object[] { F(("PartTypeId", VehicleData.WeightReduction), ("AvailableLevels", new[] { 1 })) })) }));

        /// <summary>A menu and its parts (as the race selection's menus are wired), hidden until shown.</summary>
        private static Component Menu(GameObject parent, string typeName) => RaceSelection.Menu(parent, typeName);

        /// <summary>A prefab of the shop that Addressables loads by the GUID of its path.</summary>
        private static string PrefabGuid(string name, System.Action<GameObject> build)
        {
            string path = Prefabs + name + ".prefab";
            Prefab(path, build, true);
            return Guid(path);
        }

        /// <summary>A menu on a child object of its own, hidden until the game shows it, with its parts.</summary>
        private static Component Hidden(GameObject parent, string typeName) =>
            TitleScreen.HiddenMenu(Obj(typeName.Substring(typeName.LastIndexOf('.') + 1), parent.transform, true), typeName);
    }
}
