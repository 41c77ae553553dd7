// The title screen's game mode scene, built in code as the scene file would hold it: the game mode with
// the parameters of its modules, and the prefabs those modules load (by the GUID of their path): the
// previews, the title screen's menus and the menus it opens.
using UnityEngine;
using UnityEngine.StandIn;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class TitleScreen
    {
        public const string SceneName = "TitleScreen";
        public const string ScenePath = "Assets/GCU3/Scenes/TitleScreen.unity";
        /// <summary>
        /// Parameters builds every prefab path under this folder: prefabName "MapPreview" becomes
        /// "Assets/GCU3/Prefabs/TitleScreen/MapPreview.prefab".
        /// </summary>
        private const string Prefabs = "Assets/GCU3/Prefabs/TitleScreen/";

        /// <summary>The title screen's game mode (GCU3SpecificGameModes.TitleScreen).</summary>
        public static readonly Fields Mode = F(("_internalValue", 10));

        /// <summary>
        /// Hands Build to Engine as the builder for ScenePath. The lambda ignores the scene it is
        /// given, because Build creates its objects itself. It then calls the Register methods of
        /// race selection, the three career shops and the onboarding menus, in that order.
        /// </summary>
        public static void Register()
        {
            Engine.RegisterScene(ScenePath, scene => Build());
            RaceSelection.RegisterScenes();
            Career.CarDealer.Register();
            Career.PerformanceShop.Register();
            Career.ShopBuildings.Register();
            Menus.OnBoarding.Register();
        }

        private static void Build()
        {
            // The game mode object is the root, with UI (which carries a Canvas) and World as its
            // children. Their transforms go into the mode's _uiRoot and _gameObjectRoot fields
            // below.
            GameObject mode = Obj("TitleScreenGameMode");
            GameObject ui = Obj("UI", mode.transform, true);
            Add(ui, "UnityEngine.Canvas");
            GameObject world = Obj("World", mode.transform);

            // Each module field gets a parameters asset. Where a prefab is involved, Parameters
            // registers the prefab and points the asset's field at it. Both vehicle preview fields
            // use the same parameters type and the VehiclePreview component, but with two separate
            // prefabs, VehiclePreview and SplitScreenVehiclePreview.
            // _raceSelectionDataModuleParameters and _cguModuleParameters are assets with no
            // fields set.
            Add(mode, "Drasario.GCU3.Game.TitleScreen.TitleScreenGameMode",
                ("_uiRoot", ui.transform),
                ("_gameObjectRoot", world.transform),
                ("_vehiclePreviewModuleParameters", Parameters("Drasario.GCU3.GameModes.Modules.VehiclePreviewModuleParameters",
                    "_vehiclePreviewPrefabAsset", "VehiclePreview", root => Add(root, "Drasario.GCU3.GameModes.Modules.VehiclePreview"))),
                ("_splitScreenVehiclePreviewModuleParameters", Parameters("Drasario.GCU3.GameModes.Modules.VehiclePreviewModuleParameters",
                    "_vehiclePreviewPrefabAsset", "SplitScreenVehiclePreview", root => Add(root, "Drasario.GCU3.GameModes.Modules.VehiclePreview"))),
                ("_mapPreviewModuleParameters", Parameters("Drasario.GCU3.GameModes.Modules.MapPreviewModuleParameters",
                    "_mapPreviewPrefabAsset", "MapPreview", root => Add(root, "Drasario.GCU3.GameModes.Modules.MapPreview"))),
                ("_titleScreenContainerModuleParameter", Parameters("Drasario.GCU3.GameModes.TitleScreen.TitleScreenMenusContainerModuleParameters",
                    "_titleScreenMenusContainerPrefabAsset", "TitleScreenMenusContainer", TitleScreenMenus)),
                ("_optionsMenuModuleParameters", Parameters("Drasario.GCU3.GameModes.Common.OptionsMenuModuleParameters",
                    "_optionsMenuPrefabAsset", "OptionsMenusContainer", Menus.OptionsMenus.Build)),
                ("_raceSelectionMenusContainerModuleParameters", Parameters("Drasario.GCU3.GameModes.Common.RaceSelectionMenusContainerModuleParameters",
                    "_raceSelectionMenusContainerPrefabAsset", "RaceSelectionMenusContainer", RaceSelection.Container)),
                ("_vehicleSelectionMenuModuleParameters", Parameters("Drasario.GCU3.GameModes.Common.VehicleSelectionMenuModuleParameters",
                    "_vehicleSelectionMenuPrefabAsset", "VehicleSelectionMenu", RaceSelection.VehicleSelectionMenu)),
                ("_modalConfirmMenuModuleParameters", Parameters("Drasario.GCU3.GameModes.Common.ModalConfirmMenuModuleParameters",
                    "_modalConfirmMenuModulePrefabAsset", "ModalConfirmMenu", Menus.ModalConfirm.Build)),
                ("_raceSelectionDataModuleParameters", Asset("Drasario.GCU3.GameModes.Modules.RaceSelectionDataModuleParameters")),
                ("_leaderboardMenuModuleParameters", Parameters("Drasario.GCU3.GameModes.LeaderboardMenuModuleParameters",
                    "_leaderboardMenuAsset", "LeaderboardMenu", Menus.Leaderboards.Build)),
                ("_splitVehicleSelectionMenuModuleParameters", Parameters("Drasario.GCU3.GameModes.Modules.SplitVehicleSelectionMenuModuleParameters",
                    "_splitVehicleSelectionMenuPrefabRef", "SplitVehicleSelectionMenu", RaceSelection.SplitVehicleSelectionMenu)),
                ("_storeContentModuleParameters", Parameters("Drasario.GCU3.Game.Store.StoreContentModuleParameters",
                    "_storeRewardMenuAsset", "StoreContentItemClaimMenu", Menus.StoreContent.Build)),
                ("_cguModuleParameters", Asset("Drasario.GCU3.Game.TitleScreen.CGUModuleParameters")),
                ("_myDorvoliaSettings", Parameters("Drasario.GCU3.MyDorvolia.MyDorvoliaSettings",
                    "_myDorvoliaMenusContainer", "MyDorvoliaMenusContainer", Menus.Account.Build)));
        }

        /// <summary>A module's parameters asset, whose reference field names the prefab (registered by the GUID of its path).</summary>
        private static ScriptableObject Parameters(string typeName, string prefabField, string prefabName, System.Action<GameObject> build)
        {
            // The same path string goes to both Prefab and Guid, so the asset's reference field
            // and the prefab built by the callback are tied to one path.
            string path = Prefabs + prefabName + ".prefab";
            Prefab(path, build, true);
            return Asset(typeName, (prefabField, Guid(path)));
        }

        /// <summary>A menu that stays hidden when its object is enabled, until the game shows it, with its parts.</summary>
        public static Component HiddenMenu(GameObject gameObject, string typeName, params (string, object)[] fields)
        {
            // The hide behaviour takes index 0 and the caller's fields are copied in from index 1,
            // so the array is one longer than fields. With no fields, it holds only the hide
            // entry.
            var all = new (string, object)[fields.Length + 1];
            all[0] = ("_defaultBehaviourOnEnable", "Hide");
            fields.CopyTo(all, 1);
            return AddWired(gameObject, typeName, 5, all);
        }

        /// <summary>A container of menus: each field holds the menu on a child object of its own.</summary>
        private static void Container(GameObject root, string typeName, params (string field, string menu)[] menus)
        {
            Add(root, "UnityEngine.Canvas");
            var fields = new (string, object)[menus.Length];
            for (int i = 0; i < menus.Length; i++)
            {
                // Each child object is named after the last dot-separated part of the menu type
                // name, so "A.B.OptionsMenu" gives "OptionsMenu". A name without a dot is kept
                // whole, because LastIndexOf returns -1 and the substring starts at 0.
                string menu = menus[i].menu;
                fields[i] = (menus[i].field, HiddenMenu(Obj(menu.Substring(menu.LastIndexOf('.') + 1), root.transform, true), menu));
            }
            // The container component is added last, once every menu child exists, so each of its
            // fields can receive the HiddenMenu component built for it.
            Add(root, typeName, fields);
        }

        /// <summary>The title screen's menus: press start, the title menu, the play mode selection and the device attribution.</summary>
        private static void TitleScreenMenus(GameObject root)
        {
            // Each menu builder is given root, and the four components they return fill the
            // container's fields in the order listed.
            Add(root, "UnityEngine.Canvas");
            Add(root, "Drasario.GCU3.UI.TitleScreenMenusContainer",
                ("_pressStartMenu", Menus.TitleScreenMenus.PressStartMenu(root)),
                ("_titleScreenMenu", Menus.TitleScreenMenus.TitleScreenMenu(root)),
                ("_playModeSelectionMenu", RaceSelection.PlayModeSelectionMenu(root)),
                ("_deviceAttributionMenu", Menus.DeviceAttribution.Build(root)));
        }
    }
}
