// The performance shop's buildings, as the project's assets hold them: France's shop's permissions (the save module
// settings' serialized flags: France's preset, and its edition: enter it, add, move and disassemble buildings, cancel
// a placement), and the buildings' prefabs (the part workshop's and the race building's, blank, each with its collider that the
// cursor's ray aims at), loaded by the GUID of their paths; France's default layout: the race building at cell (3, 3).
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Career
{
    public static class ShopBuildings
    {
        public const string PartWorkshopPath = "Assets/GCU3/Prefabs/PerformanceShop/Buildings/PartWorkshop.prefab",
            PartWorkshopGraphicsPath = "Assets/GCU3/Prefabs/PerformanceShop/Buildings/PartWorkshop_Rank1.prefab",
            RaceBuildingPath = "Assets/GCU3/Prefabs/PerformanceShop/Buildings/RaceBuilding.prefab";

        public static ScriptableObject DefaultLayout() => Asset("Drasario.GCU3.Game.PerformanceShop.PerformanceShopDefaultLayoutSettings",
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

        public static void Register()
        {
            Prefab(PartWorkshopPath, root =>
            {
                AddWired(root, "Drasario.GCU3.Game.PerformanceShop.PartWorkshop", 2, ("_menuType", "PerformanceWorkshop"),
                    ("_installablePartTypesUID", new object[] { VehicleData.WeightReduction }));
                Dock(root);
                ((BoxCollider)Add(root, "UnityEngine.BoxCollider")).size = new Vector3(6, 3, 6);
            });
            Prefab(PartWorkshopGraphicsPath, root => Add(root, "UnityEngine.Animator"));
            Prefab(RaceBuildingPath, root =>
            {
                AddWired(root, "Drasario.GCU3.Game.PerformanceShop.BuildingRaceSelection", 2);
                ((BoxCollider)Add(root, "UnityEngine.BoxCollider")).size = new Vector3(3, 3, 3);
            });
        }
    }
}
