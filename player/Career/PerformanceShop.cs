// France's performance shop scene (France, the country's scene), built in code as its file would hold it: the
// PerformanceShop game mode with its modules' parameters (the menus and previews it shares with the title screen by the
// GUIDs of their paths, the others each an asset in its plainest form), its settings (the camera handler, the camera's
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

        public static void Register() => Engine.RegisterScene("Assets/GCU3/Scenes/PerformanceShops/France.unity", scene => Build());

        private static void Build()
        {
            Component mode = AddWired(Obj("PerformanceShopGameMode"), "Drasario.GCU3.Game.PerformanceShop.PerformanceShopGameMode", 1,
                ("_vehiclePrefab", ClassicRaceScene.VehiclePrefab("PerformanceShopVehicleActor")),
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
                ("_defaultEngineers", new object[0]), ("_entrances", new object[0]));
        }
    }
}
