// The classic race mode's scene (and each other race mode's, player/Race/Modes.cs), built in code as its file would
// hold it: the race mode settings' root object, the race mode's vehicle
// prefabs (the user's car, the opponents driven by the AI, the network ones), the actors' additional settings
// (the pilot's, the countdown's camera), the racers' view settings (the racing camera, the HUDs), loaded by the GUID of
// its path, and the race's menus (RaceMenus; its rewards menu, Career.CareerRace).
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class ClassicRaceScene
    {
        private const string Prefabs = "Assets/GCU3/Prefabs/Race/";

        /// <summary>A race mode's scene (the classic race's and each other mode's, Modes): the race mode of the type, its
        /// modules' parameters (each an asset in its plainest form unless set below), the scene's other root objects,
        /// the fields every race mode sets (Build, and the traffic actor's prefab, Traffic) and the mode's own.</summary>
        public static void Register(string scene, string modeType, System.Func<(string, object)[]> fields) =>
            Engine.RegisterScene("Assets/GCU3/Scenes/RaceModes/" + scene + ".unity", _ =>
            {
                Component mode = AddWired(Obj(modeType.Substring(modeType.LastIndexOf('.') + 1)), modeType, 1);
                for (System.Type t = mode.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var field in t.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.DeclaredOnly))
                    {
                        if (typeof(ScriptableObject).IsAssignableFrom(field.FieldType) && !field.FieldType.IsAbstract && field.GetValue(mode) == null)
                            field.SetValue(mode, Asset(field.FieldType.FullName));
                    }
                }
                Build(mode);
                Set(mode, ("_trafficActorPrefab", Traffic.ActorPrefab()));
                Set(mode, fields());
            });

        /// <summary>The scene's other root objects and the race mode's serialized fields.</summary>
        public static void Build(Component mode)
        {
            Add(Obj("RaceModeSettings"), "Drasario.Racing.Game.RaceModeSettings");
            Set(mode,
                ("_vehiclePrefab", VehiclePrefab("PlayerVehicleActor")),
                ("_aiPrefab", VehiclePrefab("AiVehicleActor")),
                ("_networkPrefab", VehiclePrefab("NetworkVehicleActor")),
                ("_ghostPrefab", VehiclePrefab("GhostVehicleActor")),
                ("_actorAdditionalSettings", Asset("Drasario.GCU3.Vehicle.GCU3VehicleActorAdditionalSettings",
                    ("_pilotSettings", Asset("Drasario.GCU3.Pilot.PilotActorModuleSettings")),
                    ("_pilotIKSettings", Asset("Drasario.GCU3.Pilot.PilotIKAnimationsSettings")),
                    ("_pilotWheelAnimationSettings", Asset("Drasario.GCU3.Pilot.PilotWheelAnimationSettings")),
                    ("_countdownSettings", Asset("Drasario.GCU3.Camera.CountdownCameraActorModuleSettings", ("_cameraPrefab", CountdownCamera()))),
                    // The back on track triggers of a race with traffic (none, as the race's own trigger has none).
                    ("_highwayBackOnTrackModuleSettings", Asset("Drasario.GCU3.RaceMode.HighwayBackOnTrackTriggerActorModuleSettings")))),
                ("_viewSettingsAssetRef", ViewSettings()),
                // The pad's rumble at each count of the countdown and at its GO (a plain time vibration each).
                ("_curveVibrationGameModeModuleParamaters", Asset("Drasario.Racing.Vibrations.CarVibrationGameModeModuleParameters",
                    ("_raceStartCount", Asset("Drasario.Core.Inputs.TimeVibrationData")), ("_raceStartGo", Asset("Drasario.Core.Inputs.TimeVibrationData")))),
                ("_countdownParameters", Parameters("Drasario.GCU3.GCU3CountdownParameters", "_countdownPrefabAsset", "RaceCountdownMenu", RaceMenus.Countdown)),
                ("_raceCinematicIntroMenuParameters", Parameters("Drasario.GCU3.RaceMode.RaceCinematicIntroMenuParameters", "_raceCinematicIntroMenuPrefabAsset",
                    "RaceCinematicIntroMenu", RaceMenus.CinematicIntroMenu)),
                ("_freeRaceEndMenuModuleParameters", Parameters("Drasario.GCU3.FreeRaceEndMenuModuleParameters", "_freeRaceEndMenu", "FreeRaceEndMenu", RaceMenus.FreeRaceEnd)),
                ("_endRaceRewardModuleParameters", Parameters("Drasario.GCU3.Race.UI.EndRaceRewardMenuModuleParameters", "_endRaceRewardMenuPrefabAsset",
                    "EndRaceRewardMenu", Career.CareerRace.RewardMenu)),
                ("_acrossTheLineParameters", Parameters("Drasario.GCU3.RaceMode.AcrossTheLineParameters", "_acrossTheLineMenu", "AcrossTheLineMenu", RaceMenus.AcrossTheLine,
                    ("_finishedText", F(("_identifier", "RACE_FINISHED"))), ("_musicParameters", AcrossTheLineMusic()))),
                // The menus and previews it shares with the title screen: the same assets, by the GUIDs of their paths.
                ("_vehiclePreviewModuleParameters", Shared("Drasario.GCU3.GameModes.Modules.VehiclePreviewModuleParameters", "_vehiclePreviewPrefabAsset", "VehiclePreview")),
                ("_splitVehiclePreviewModuleParameters", Shared("Drasario.GCU3.GameModes.Modules.VehiclePreviewModuleParameters", "_vehiclePreviewPrefabAsset", "SplitScreenVehiclePreview")),
                ("_mapPreviewModuleParameters", Shared("Drasario.GCU3.GameModes.Modules.MapPreviewModuleParameters", "_mapPreviewPrefabAsset", "MapPreview")),
                ("_optionsMenuModuleParameters", Set(Shared("Drasario.GCU3.GameModes.Common.OptionsMenuModuleParameters", "_optionsMenuPrefabAsset", "OptionsMenusContainer"),
                    ("_usePauseMenuFirst", true), ("_pauseGameAtShow", true), ("_showRaceButtons", true), ("_showReturnToTitleScreenButton", true))),
                ("_raceSelectionMenusContainerModuleParameters", Shared("Drasario.GCU3.GameModes.Common.RaceSelectionMenusContainerModuleParameters",
                    "_raceSelectionMenusContainerPrefabAsset", "RaceSelectionMenusContainer")),
                ("_vehicleSelectionMenuModuleParameters", Shared("Drasario.GCU3.GameModes.Common.VehicleSelectionMenuModuleParameters", "_vehicleSelectionMenuPrefabAsset", "VehicleSelectionMenu")),
                ("_splitVehicleSelectionMenuModuleParameters", Shared("Drasario.GCU3.GameModes.Modules.SplitVehicleSelectionMenuModuleParameters",
                    "_splitVehicleSelectionMenuPrefabRef", "SplitVehicleSelectionMenu")),
                ("_modalConfirmMenuModuleParameters", Shared("Drasario.GCU3.GameModes.Common.ModalConfirmMenuModuleParameters", "_modalConfirmMenuModulePrefabAsset", "ModalConfirmMenu")));
        }

        /// <summary>A module's parameters asset, whose reference field names the race's menu prefab (registered by the
        /// GUID of its path, a canvas holding the menu).</summary>
        public static ScriptableObject Parameters(string typeName, string prefabField, string prefabName, System.Action<GameObject> build,
            params (string, object)[] fields)
        {
            string path = Prefabs + prefabName + ".prefab";
            Prefab(path, root => { Add(root, "UnityEngine.Canvas"); build(root); }, true);
            var all = new (string, object)[fields.Length + 1];
            all[0] = (prefabField, Guid(path));
            fields.CopyTo(all, 1);
            return Asset(typeName, all);
        }

        /// <summary>The music at the finish line in France (win, lose, give up); Japan listed with none (its races' finish plays no music).</summary>
        private static ScriptableObject AcrossTheLineMusic() => Asset("Drasario.GCU3.RaceMode.AcrossTheLineMusicParameters",
            ("_musicsPerCountry", new object[] { F(("Country", RaceSelection.France),
                ("WinMusic", FMODUnity.RuntimeManager.PathToEventReference("event:/Music/AcrossTheLine/Win")),
                ("LoseMusic", FMODUnity.RuntimeManager.PathToEventReference("event:/Music/AcrossTheLine/Lose")),
                ("GiveUpMusic", FMODUnity.RuntimeManager.PathToEventReference("event:/Music/AcrossTheLine/GiveUp"))), F(("Country", CountryData.Japan)) }));

        /// <summary>A module's parameters asset naming a prefab of the title screen's.</summary>
        private static ScriptableObject Shared(string typeName, string prefabField, string prefabName) =>
            Asset(typeName, (prefabField, Guid("Assets/GCU3/Prefabs/TitleScreen/" + prefabName + ".prefab")));

        /// <summary>A vehicle actor's prefab: the actor, which its builder fills with its modules and model.</summary>
        public static Component VehiclePrefab(string name)
        {
            Component actor = null;
            Engine.CreatePrefab(name, root => actor = Add(root, "Drasario.Racing.Actor.VehicleActor.VehicleActor"));
            return actor;
        }

        /// <summary>The countdown's camera: a virtual camera and the director that plays its travelling (the countdown's
        /// length; its camera tracks are art).</summary>
        private static Component CountdownCamera()
        {
            Component camera = null;
            Engine.CreatePrefab("CountdownCamera", root => camera = AddWired(root, "Drasario.GCU3.Camera.CinemachineCountdownCamera", 1));
            ((UnityEngine.Playables.PlayableDirector)Get(camera, "_director")).playableAsset = RaceMenus.Timeline("CountdownCamera", 4.0);
            return camera;
        }

        /// <summary>The racing camera: its virtual cameras (hotspots) are art, none here.</summary>
        private static Component RacingCamera()
        {
            Component camera = null;
            Engine.CreatePrefab("RacingCamera", root => camera = AddWired(root, "Drasario.Racing.CinemachineCamera.CinemachineRacingCamera", 1));
            return camera;
        }

        /// <summary>A racer's HUD prefab, with the mode's own parts if any.</summary>
        private static GameObject Hud(string name, System.Action<GameObject> own) =>
            Engine.CreatePrefab(name, root => { Add(root, "UnityEngine.Canvas"); RaceMenus.Hud(root); own?.Invoke(root); }, true);

        /// <summary>The racers' view settings (the racing camera, the user's HUD, each split-screen player's; a mode's own
        /// HUD parts if any, e.g. the duel's), an asset loaded by the GUID of its path.</summary>
        public static string ViewSettings(string name = "RacerViewSettings", System.Action<GameObject> own = null)
        {
            string path = Prefabs + name + ".asset";
            Addressables.RegisterAsset(Guid(path), Asset("Drasario.Racing.Racer.RacerViewSettings",
                ("_racingCameraPrefab", RacingCamera()),
                ("_uiSettings", Asset("Drasario.Racing.Racer.RacerViewUISettings",
                    ("_singlePlayerUIPrefab", Hud("RaceHud", own)), ("_splitTwoUIPrefabs", new object[] { Hud("RaceHudSplit1", own), Hud("RaceHudSplit2", own) })))));
            return Guid(path);
        }
    }
}
