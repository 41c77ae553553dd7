// The car dealer's scene (CarDealer_France, the car dealer catalog's scene), built in code as its file would hold it:
// the CarDealer game mode with its modules' parameters, its settings (the camera handler, the menus container, the
// acquisition cinematic, the quick navigation, one room of two stations and the exit's button, on the interaction layer
// that the cursor's ray hits), and the prefabs those modules load by the GUID of their path. Art is blank.
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Drasario.Player.Menus;
using static Drasario.Player.SceneFile;

namespace Drasario.Player.Career
{
    public static class CarDealer
    {
        private const string Prefabs = "Assets/GCU3/Prefabs/CarDealer/";

        /// <summary>The car dealer game mode (GCU3SpecificGameModes.CarDealer).</summary>
        public static readonly Fields Mode = F(("_internalValue", 40));

        /// <summary>The layer that the cursor's ray collides with (CursorNavigatorHelper's interaction layer).</summary>
        public const int InteractionLayer = 7;

        public static void Register() => Engine.RegisterScene("Assets/GCU3/Scenes/CarDealer/" + CarDealerData.Scene + ".unity", scene => Build());

        private static void Build()
        {
            GameObject mode = Obj("CarDealerGameMode");
            Add(mode, "Drasario.GCU3.GameModes.CarDealerGameMode",
                ("_modalConfirmMenuModuleParameters", Shared("Drasario.GCU3.GameModes.Common.ModalConfirmMenuModuleParameters", "_modalConfirmMenuModulePrefabAsset", "ModalConfirmMenu")),
                ("_skippableCinematicMenuModuleParameters", Parameters("Drasario.GCU3.GameModes.Common.SkippableCinematicMenuModuleParameters",
                    "_skippableCinematicMenuModulePrefabAsset", "SkippableCinematicMenu", SkippableCinematicMenu)),
                ("_vehicleInteriorViewMenuModuleParameters", Parameters("Drasario.GCU3.GameModes.Common.VehicleInteriorViewMenuModuleParameters",
                    "_vehicleInteriorViewMenuPrefabAsset", "VehicleInteriorViewMenu", VehicleInteriorViewMenu)));

            GameObject room = Obj("Room");
            // The stations' cars: the actor with its part opener, and the actors' settings (their interior view).
            GameObject car = PerformanceShop.VehiclePrefab("CarDealerVehicleActor").gameObject;
            ScriptableObject carSettings = PerformanceShop.VehicleActorAdditionalSettings(Prefabs);
            Component[] stations = { Station(room, "Station1", new Vector3(0, 0, 6), car, carSettings), Station(room, "Station2", new Vector3(8, 0, 6), car, carSettings) };
            ExitButton(room, new Vector3(-8, 0, 6));
            Add(Obj("CarDealerGameModeSettings"), "Drasario.GCU3.GameModes.CarDealer.CarDealerGameModeSettings",
                ("_carDealerCameraHandlerSettings", Parameters("Drasario.GCU3.GameModes.CameraHandlerModuleSettings", "_cameraHandlerPrefabRef", "CarDealerCameraHandler", CameraHandler)),
                ("_carDealerMenuContainerSettings", Parameters("Drasario.GCU3.GameModes.CarDealerMenuContainerModuleSettings", "_containerPrefabRef", "CarDealerMenuContainer", MenuContainer)),
                ("_vehicleAquirementCinematicSettings", Parameters("Drasario.GCU3.GameModes.Modules.VehicleAquirementCinematicModuleSettings",
                    "_vehicleCinematicPrefabReference", "VehicleAquirementCinematic", AquirementCinematic)),
                ("_quickNavigationSettings", Asset("Drasario.GCU3.Game.CarDealer.CarDealerQuickNavModuleParameters")),
                ("_optionMenuParameters", Shared("Drasario.GCU3.GameModes.Common.OptionsMenuModuleParameters", "_optionsMenuPrefabAsset", "OptionsMenusContainer")),
                ("_stationsByRoom", new object[] { F(("_stations", stations)) }));
        }

        /// <summary>The skippable cinematic's menu: its skip action, the gamepad's start (UI/Menu).</summary>
        public static void SkippableCinematicMenu(GameObject root) =>
            TitleScreen.HiddenMenu(root, "Drasario.GCU3.UI.SkippableCinematicMenu", ("_skipInputActionRef", Inputs.Action("UI/Menu")));

        public static void VehicleInteriorViewMenu(GameObject root) => TitleScreen.HiddenMenu(root, "Drasario.GCU3.UI.VehicleInteriorViewMenu");

        /// <summary>A station: its spot, its close-up camera, its car's spawner, and the collider on the interaction layer that the cursor's ray hits.</summary>
        private static Component Station(GameObject room, string name, Vector3 position, GameObject car, ScriptableObject carSettings)
        {
            GameObject station = Obj(name, room.transform);
            station.transform.position = position;
            station.layer = InteractionLayer;
            ((BoxCollider)Add(station, "UnityEngine.BoxCollider")).size = new Vector3(4, 2, 4);
            // Its close-up rig, off until the station is selected: the follower and its virtual camera, behind the car.
            GameObject follower = Obj("CameraCloseUpFollower", station.transform);
            Component followerScript = Add(follower, "Drasario.GCU3.Game.PerformanceShop.CameraCloseUpTransformFollower",
                ("_cameraCloseUp", CloseUpCamera(follower, "CameraCloseUp")), ("_vistaCameraCloseUp", CloseUpCamera(follower, "VistaCameraCloseUp")));
            follower.SetActive(false);
            // Its spawner, which the dealer's game mode asks for the station's car.
            Component spawner = Add(Obj("VehicleSpawner", station.transform), "Drasario.GCU3.Game.CarDealerVehicleSpawner", ("_spawnPolicy", "OnDemand"),
                ("_vehiclePrefab", car), ("_vehicleActorAdditionalSettings", carSettings));
            return AddWired(station, "Drasario.GCU3.GameModes.CarDealer.CarDealerStation", 2, ("_cameraCloseUpFollower", followerScript), ("_vehicleSpawner", spawner));
        }

        /// <summary>The exit's button, on the interaction layer that the cursor's ray hits: to the chapter's performance shop.</summary>
        private static void ExitButton(GameObject room, Vector3 position)
        {
            GameObject exit = Obj("ExitButton", room.transform);
            exit.transform.position = position;
            exit.layer = InteractionLayer;
            ((BoxCollider)Add(exit, "UnityEngine.BoxCollider")).size = new Vector3(4, 2, 4);
            AddWired(exit, "Drasario.GCU3.UI.CarDealerExitCursorNavigatorButtonAR", 1, ("_onHoveredEvent", F()), ("_onHoverExitedEvent", F()),
                ("_onSelectedEvent", F()), ("_onClickedEvent", F()));
        }

        /// <summary>A close-up camera of a station: a virtual camera behind and above the car, and its close-up script.</summary>
        private static Component CloseUpCamera(GameObject follower, string name)
        {
            GameObject closeUp = Obj(name, follower.transform);
            closeUp.transform.localPosition = new Vector3(0, 1.5f, -5);
            Add(closeUp, "Cinemachine.CinemachineVirtualCamera");
            return Add(closeUp, "Drasario.GCU3.Game.PerformanceShop.CameraCloseUp");
        }

        /// <summary>The camera handler: one free-roam camera behind the stations, looking at the first, its cursor fixed at
        /// the screen's centre.</summary>
        public static void CameraHandler(GameObject root)
        {
            GameObject camera = Obj("CameraFreeRoam", root.transform);
            Component cursor = Add(Obj("Cursor", camera.transform), "Drasario.GCU3.UI.FixedCursor");
            Component clubCamera = AddWired(camera, "Drasario.GCU3.Game.ClubCamera", 1, ("_cursor", cursor), ("_movementSpeed", 10f), ("_rotationSpeed", 90f));
            var confinment = (BoxCollider)Add(Obj("Confinment", root.transform), "UnityEngine.BoxCollider");
            confinment.size = new Vector3(40, 10, 40);
            confinment.isTrigger = true;
            Component aim = Add(Obj("AimCollider", root.transform), "UnityEngine.MeshCollider");
            Add(root, "Drasario.GCU3.Game.CameraHandler", ("_cameraParameters", new object[] { F(("_cameraFreeRoam", clubCamera),
                ("_cameraConfinment", confinment), ("_aimCollider", aim), ("_startingWorldPosition", new Vector3(0, 0, -6))) }));
        }

        /// <summary>The cinematic of a bought car: its director plays a timeline of a few seconds (blank).</summary>
        private static void AquirementCinematic(GameObject root) => Cinematic(root, "Drasario.GCU3.Cinematics.VehicleAquirementCinematicBehaviour");

        /// <summary>A timeline cinematic: its behaviour, whose director plays a timeline of three seconds (blank).</summary>
        public static void Cinematic(GameObject root, string typeName)
        {
            var director = (UnityEngine.Playables.PlayableDirector)Add(root, "UnityEngine.Playables.PlayableDirector");
            director.playableAsset = RaceMenus.Timeline(root.name, 3.0);
            Add(root, typeName, ("_playableDirector", director));
        }

        /// <summary>The dealer's menus: the dealer's own (the cursor's), a station's (paints, price, BUY) and a station's interactions.</summary>
        private static void MenuContainer(GameObject root)
        {
            Add(root, "UnityEngine.Canvas");
            Add(root, "Drasario.GCU3.UI.CarDealer.CarDealerMenuContainer",
                ("_carDealerMenu", FreeRoamMenu(Obj("CarDealerMenu", root.transform, true), "Drasario.GCU3.UI.CarDealer.CarDealerMenu")),
                ("_carDealerStationMenu", StationMenu(root)),
                ("_carDealerStationInteractionMenu", TitleScreen.HiddenMenu(Obj("CarDealerStationInteractionMenu", root.transform, true),
                    "Drasario.GCU3.UI.CarDealer.CarDealerStationInteractionMenu")));
        }

        /// <summary>A station's menu, with its parts as the vehicle selection's (the paints' lists, a page for each zone that it
        /// installs: the body's; the statistics' gauges, the decade's tag), its price and its BUY button, selected first.</summary>
        private static Component StationMenu(GameObject root)
        {
            GameObject menu = Obj("CarDealerStationMenu", root.transform, true);
            // The paints' list, its pages' pips and title beside it (enabled before it, so the pips' first selection, with no
            // page yet, reaches no list).
            Component pips = AddWired(Obj("PaintPipsGroup", menu.transform, true), "Drasario.GCU3.UI.TitledPipsGroup", 4);
            Component paints = AddWired(Obj("PaintScrollableItemsPanelContainer", menu.transform, true), "Drasario.GCU3.UI.ScrollableItemsPanelsContainer", 7, ("_titledPipsGroup", pips));
            GameObject buyButton = Obj("BuyButton", menu.transform, true);
            MenuParts.Text(buyButton, "Label", "BUY");
            var buy = (Button)Add(buyButton, "UnityEngine.UI.Button");
            Component buyHandler = AddWired(buyButton, "Drasario.GCU3.UI.ButtonUIHandler", 6);
            ((Component)Get(buyHandler, "_carouselHandler")).gameObject.SetActive(false); // BUY is no carousel
            // The paints' list above BUY (its items in a column from its top): up from BUY reaches its last paint.
            ((RectTransform)paints.transform).anchoredPosition = new Vector2(0, 300);
            ((RectTransform)buyButton.transform).sizeDelta = new Vector2(400, 80);
            ((RectTransform)buyButton.transform).anchoredPosition = new Vector2(0, -300);
            Component stationMenu = RaceSelection.Menu(root, "Drasario.GCU3.UI.CarDealer.CarDealerStationMenu", menu, ("_buyButton", buy), ("_buyButtonUIHandler", buyHandler),
                ("_buyButtonLocalizedText", Add(buy.transform.Find("Label").gameObject, "Drasario.Core.UI.LocalizedTextMeshPro")),
                ("_priceText", MenuParts.Text(menu, "Price", "")), ("_buyLocalizedString", F(("_identifier", "CARDEALER_BUY"))),
                ("_alreadyBoughtLocalizedString", F(("_identifier", "CARDEALER_OWNED"))), ("_lockedLocalizedString", F(("_identifier", "CARDEALER_LOCKED"))),
                ("_installablePaintZones", new object[] { VehicleData.BodyZone }), ("_paintScrollableItemsPanelContainer", paints), ("_defaultSelectable", buy));
            DecadeTags(menu);
            return ShopBuildings.Templates(stationMenu);
        }

        /// <summary>Each decade tag under the root shows the icon of its vehicle's decade (RaceSelection.Decades).</summary>
        public static void DecadeTags(GameObject root)
        {
            foreach (Component tag in root.GetComponentsInChildren(Find("Drasario.GCU3.UI.DecadeTag"), true))
                Set(tag, ("_decadeSettingsContainer", RaceSelection.Decades()));
        }

        /// <summary>A menu with no button, aimed by the cursor: the menu's own object is its selectable, so that submit goes to
        /// its handler.</summary>
        public static Component FreeRoamMenu(GameObject menu, string typeName) =>
            TitleScreen.HiddenMenu(menu, typeName, ("_defaultSelectable", Add(menu, "UnityEngine.UI.Selectable")));

        public static ScriptableObject Parameters(string typeName, string prefabField, string prefabName, System.Action<GameObject> build, string prefabs = Prefabs)
        {
            string path = prefabs + prefabName + ".prefab";
            Prefab(path, build, true);
            return Asset(typeName, (prefabField, Guid(path)));
        }

        public static ScriptableObject Shared(string typeName, string prefabField, string prefabName) =>
            Asset(typeName, (prefabField, Guid("Assets/GCU3/Prefabs/TitleScreen/" + prefabName + ".prefab")));
    }
}
