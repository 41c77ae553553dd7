// The performance shop's buildings, as the project's assets hold them: France's shop's permissions (the save module
// settings' serialized flags: France's preset, and its edition: enter it, add, move and disassemble buildings, cancel
// a placement), and the buildings' prefabs (the part workshop's, the race building's, the car dealer building's and the parking's, blank,
// each with its collider that the cursor's ray aims at; the part workshop's lift, an engineer's work spot), loaded by the GUID of their paths;
// France's default layout: the race building at cell (3, 3), the car dealer building at (0, 3), the parking at (3, 0); Japan's: the race
// building at (3, 3); the engineers' spots
// database that names the lift.
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Career
{
    public static class ShopBuildings
    {
        public const string PartWorkshopPath = "Assets/GCU3/Prefabs/PerformanceShop/Buildings/PartWorkshop.prefab",
            PartWorkshopGraphicsPath = "Assets/GCU3/Prefabs/PerformanceShop/Buildings/PartWorkshop_Rank1.prefab",
            PartWorkshopGraphics2Path = "Assets/GCU3/Prefabs/PerformanceShop/Buildings/PartWorkshop_Rank2.prefab",
            RaceBuildingPath = "Assets/GCU3/Prefabs/PerformanceShop/Buildings/RaceBuilding.prefab",
            CarDealerBuildingPath = "Assets/GCU3/Prefabs/PerformanceShop/Buildings/CarDealerBuilding.prefab",
            ParkingPath = "Assets/GCU3/Prefabs/PerformanceShop/Buildings/Parking.prefab",
            EngineerPath = "Assets/GCU3/Prefabs/PerformanceShop/Engineers/Engineer.prefab";

        public static ScriptableObject DefaultLayout() => Asset("Drasario.GCU3.Game.PerformanceShop.PerformanceShopDefaultLayoutSettings",
            ("_buildings", new object[] { New("Drasario.GCU3.Game.PerformanceShop.DefaultLayoutBuildingSettings", ("_bluePrintUID", BuildingData.RaceBuilding),
                ("_mainCellX", 3), ("_mainCellZ", 3)), New("Drasario.GCU3.Game.PerformanceShop.DefaultLayoutBuildingSettings",
                ("_bluePrintUID", BuildingData.CarDealerBuilding), ("_mainCellX", 0), ("_mainCellZ", 3)), New("Drasario.GCU3.Game.PerformanceShop.DefaultLayoutBuildingSettings",
                ("_bluePrintUID", BuildingData.Parking), ("_mainCellX", 3), ("_mainCellZ", 0)) }));

        /// <summary>Japan's default layout: the race building at cell (3, 3).</summary>
        public static ScriptableObject JapanLayout() => Asset("Drasario.GCU3.Game.PerformanceShop.PerformanceShopDefaultLayoutSettings",
            ("_buildings", new object[] { New("Drasario.GCU3.Game.PerformanceShop.DefaultLayoutBuildingSettings", ("_bluePrintUID", BuildingData.RaceBuilding),
                ("_mainCellX", 3), ("_mainCellZ", 3)) }));

        public static readonly PermissionFlags FrancePermissions = PermissionsPreset.France | PermissionFlags.CanEnterEdition | PermissionFlags.AddBuildings
            | PermissionFlags.MoveBuildings | PermissionFlags.DisassembleBuildings | PermissionFlags.CanCancelBuildingPlacement;

        /// <summary>The building selection's preview: its camera (with the render pipeline's camera), building and lighting roots.</summary>
        public static void Preview(GameObject root) =>
            Add(((Component)Get(AddWired(root, "Drasario.GCU3.Game.BuildingPreview.BuildingPreview", 1), "_camera")).gameObject, "Drasario.Graphics.DrasarioSRPCamera");

        /// <summary>The building selection, a menu of the pointer (its context shows the mouse): its canvas's raycaster, each
        /// item button's image that the pointer hits, the preview's image, which the pointer goes through, and the items and separators that its lists clone, prefabs of their own.</summary>
        public static Component SelectionMenu(Component menu)
        {
            Add(menu.GetComponentInParent<Canvas>(true).gameObject, "UnityEngine.UI.GraphicRaycaster");
            foreach (Component item in menu.GetComponentsInChildren(Find("Drasario.GCU3.UI.ItemButton"), true)) Add(item.gameObject, "UnityEngine.UI.Image");
            foreach (UnityEngine.UI.RawImage image in menu.GetComponentsInChildren<UnityEngine.UI.RawImage>(true)) image.raycastTarget = false;
            return Templates(menu);
        }

        /// <summary>The workshop's menu: its lists (Templates), its upgrade and engineers buttons (at the bottom right, where the pointer
        /// hits them), whose clicks ask for the upgrade and the engineers' assignment, and its parts' list's pips beside it (MenuParts.PipsFirst).</summary>
        public static Component WorkshopMenu(Component menu)
        {
            var upgrade = (UnityEngine.UI.Button)Get(menu, "_upgradeButton");
            Add(upgrade.gameObject, "UnityEngine.UI.Image");
            ((RectTransform)upgrade.transform).sizeDelta = new Vector2(200, 60);
            ((RectTransform)upgrade.transform).anchoredPosition = new Vector2(600, -400);
            var engineers = (UnityEngine.UI.Button)Get(menu, "_engineersButton");
            Add(engineers.gameObject, "UnityEngine.UI.Image");
            Set(engineers, ("m_OnClick", Menus.MenuParts.Click(menu, "OnEngineersButtonClicked")));
            ((RectTransform)engineers.transform).sizeDelta = new Vector2(200, 60);
            ((RectTransform)engineers.transform).anchoredPosition = new Vector2(600, -300);
            Set(upgrade, ("m_OnClick", Menus.MenuParts.Click(menu, "OnUpgradeWorkshopClicked")));
            Menus.MenuParts.PipsFirst((Component)Get(menu, "_partsScrollPanelsContainer"));
            return Templates(menu);
        }

        /// <summary>The workshops' overview: the part workshop's displayer, with its level's and its engineers' texts.</summary>
        public static Component OverviewMenu(Component menu)
        {
            GameObject displayer = Obj("PartWorkshop", menu.transform, true);
            Component Text(string name) => Add(Obj(name, displayer.transform, true), "Drasario.GCU3.UI.TextDisplayer",
                ("_texts", new object[] { Add(Obj(name + "Text", displayer.transform, true), "TMPro.TextMeshProUGUI") }));
            Set(menu, ("_workshopDisplayers", new object[] { F(("_buildingBlueprint", BuildingData.PartWorkshop), ("_displayer", Add(displayer,
                "Drasario.GCU3.UI.PerformanceShop.WorkshopOverviewDisplayer", ("_upgradeLvlTextDisplayer", Text("Level")),
                ("_engineerCurrentAssignationTextDisplayer", Text("Engineers")), ("_engineerMaximumAssignationTextDisplayer", Text("EngineersMaximum"))))) }));
            return menu;
        }

        /// <summary>The car dealer building's menu: its blueprint, and its button to the car dealer (at the bottom right, where the pointer hits it).</summary>
        public static Component CarDealerMenu(Component menu)
        {
            var button = (UnityEngine.UI.Button)Get(menu, "_goToCarDealerButton");
            Add(button.gameObject, "UnityEngine.UI.Image");
            ((RectTransform)button.transform).sizeDelta = new Vector2(200, 60);
            ((RectTransform)button.transform).anchoredPosition = new Vector2(600, -400);
            return Set(menu, ("_carDealerBuildingBlueprintUniqueID", BuildingData.CarDealerBuilding));
        }

        /// <summary>A menu whose lists clone their items and separators from prefabs of their own; each item is its own scroll
        /// rect item (on its selectable, with its own rect transform), so navigation goes from item to item, and the list's
        /// scroll rect holds the items.</summary>
        public static Component Templates(Component menu)
        {
            foreach (Component panel in menu.GetComponentsInChildren(Find("Drasario.GCU3.UI.ScrollableItemsPanel"), true))
            {
                var item = (Component)Get(panel, "_defaultItemButtonPrefab");
                Object.DestroyImmediate(((Component)Get(item, "_scrollRectItem")).gameObject);
                Set(item, ("_scrollRectItem", Add(item.gameObject, "Drasario.GCU3.UI.GCU3ScrollRectItem", ("_scrollRectItemTransform", item.transform))));
                // Its scroll rect scrolls its items' container in its own rectangle, and its translator moves that scroll rect.
                var scrollRect = (UnityEngine.UI.ScrollRect)Get(panel, "_scrollRect");
                scrollRect.content = (RectTransform)Get(panel, "_itemsContainer");
                scrollRect.viewport = (RectTransform)scrollRect.transform;
                Set(Get(panel, "_scrollRectTranslator"), ("_scrollRect", scrollRect));
                foreach (string template in new[] { "_titledSeparatorPrefab", "_tallTitledSeparatorPrefab", "_defaultItemButtonPrefab" })
                    ((Component)Get(panel, template)).transform.SetParent(null, false);
                ((GameObject)Get(panel, "_separatorPrefab")).transform.SetParent(null, false);
            }
            return menu;
        }

        /// <summary>A car dock's parts: the hotspot its car snaps to, and its close-up cameras' virtual cameras, off until the close-up.</summary>
        private static void Dock(GameObject root)
        {
            Obj(Drasario.GCU3.Game.PerformanceShop.BuildingCarDock.BuildingSnapHotspotName, root.transform);
            foreach (CameraCloseUp camera in root.GetComponentsInChildren<CameraCloseUp>(true))
            {
                Add(camera.gameObject, "Cinemachine.CinemachineVirtualCamera");
                camera.gameObject.SetActive(false);
            }
        }

        /// <summary>The engineers' spots database (the shop's POI module's and the engineer's working and resting parameters' asset): one
        /// hotspot, the part workshop's lift (H_Lift, for work; no animator controller of its own, art blank).</summary>
        public static ScriptableObject EngineerSpots { get; private set; }

        /// <summary>The usage that the lift's hotspot offers and that an engineer at work asks for.</summary>
        public const int WorkUsage = 1;

        public static void Register()
        {
            EngineerSpots = Asset("Drasario.GCU3.Game.PerformanceShop.EngineerSpotsDatabase", ("_handledEngineerSpots", new object[] {
                F(("_hotSpotName", "H_Lift"), ("_usageFlags", F(("_bitmask", WorkUsage)))) }));
            Prefab(PartWorkshopPath, root =>
            {
                AddWired(root, "Drasario.GCU3.Game.PerformanceShop.PartWorkshop", 2, ("_menuType", "PerformanceWorkshop"),
                    ("_installablePartTypesUID", new object[] { VehicleData.WeightReduction }));
                Dock(root);
                Obj("H_Lift", root.transform).transform.localPosition = new Vector3(1, 0, 1);
                ((BoxCollider)Add(root, "UnityEngine.BoxCollider")).size = new Vector3(6, 3, 6);
            });
            Prefab(PartWorkshopGraphicsPath, root => Add(root, "UnityEngine.Animator"));
            Prefab(PartWorkshopGraphics2Path, root => Add(root, "UnityEngine.Animator"));
            Prefab(ParkingPath, root =>
            {
                AddWired(root, "Drasario.GCU3.Game.PerformanceShop.BuildingCarDock", 2, ("_menuType", "CloseUpCarParking"));
                Dock(root);
                ((BoxCollider)Add(root, "UnityEngine.BoxCollider")).size = new Vector3(3, 3, 3);
            });
            Prefab(CarDealerBuildingPath, root =>
            {
                AddWired(root, "Drasario.GCU3.Game.PerformanceShop.CarDealerBuilding", 2);
                ((BoxCollider)Add(root, "UnityEngine.BoxCollider")).size = new Vector3(3, 3, 3);
            });
            Prefab(RaceBuildingPath, root =>
            {
                AddWired(root, "Drasario.GCU3.Game.PerformanceShop.BuildingRaceSelection", 2);
                ((BoxCollider)Add(root, "UnityEngine.BoxCollider")).size = new Vector3(3, 3, 3);
            });
            Prefab(EngineerPath, root => Add(root, "Drasario.GCU3.Game.GCU3Engineer", ("_animationHandler", F(("_animator", Add(root, "UnityEngine.Animator")))),
                ("_workingParameters", F(("_poiUsageFlags", F(("_bitmask", WorkUsage))), ("_engineerSpotsDatabase", EngineerSpots))),
                ("_recreativeParameters", F(("_engineerSpotsDatabase", EngineerSpots)))));
        }
    }
}
