// The free play's race selection, built in code as its files would hold them: the race list settings that the
// database manager holds (one classic race in France), the race selection menus container (race mode, race,
// race settings) and the vehicle selection menu, with the parts and item prefabs that their code looks up.
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Drasario.Player.Menus;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    public static class RaceSelection
    {
        /// <summary>What Database.db holds for the free play (written with the game's Database.Serialize): the
        /// topology, the track on it and the race on that track, in France (the country catalog's 1001).</summary>
        public const int France = 1001, Topology = 2001, Track = 3001, Race = 4001;

        /// <summary>The two vehicles of the vehicle catalog, each with its one model.</summary>
        public static readonly (int vehicle, int model)[] Vehicles = { (5001, 5101), (5002, 5102) };

        /// <summary>The scenes the race loads: the classic race mode's scene (the game mode manager's rule for the
        /// classic race attaches it), and the topology and track that the database names.</summary>
        public const string ClassicScene = "ClassicRaceMode", TopologyScene = "Topology_France", TrackScene = "Track_France";

        /// <summary>The classic race mode (GCU3SpecificGameModes.Classic).</summary>
        public static readonly Fields Classic = F(("_internalValue", 63));

        /// <summary>The game mode manager's rule for the classic race: its game mode's scene.</summary>
        public static Fields ClassicRule() => F(("_mode", Classic), ("_attachedScenes", new object[] { ClassicScene }));

        /// <summary>The race's scenes, as their files hold them: the classic race's game mode (its parameters blank), the
        /// topology's root (its art blank) and the track (player/Race/TrackFrance.cs).</summary>
        public static void RegisterScenes()
        {
            ClassicRaceScene.Register(ClassicScene, "Drasario.GCU3.RaceMode.ClassicRaceMode", () => new (string, object)[] { ("_endUIParameters",
                ClassicRaceScene.Parameters("Drasario.Racing.Game.RaceEndUIModuleParameters", "_endRaceUI", "ClassicRaceEndMenu", RaceMenus.ClassicRaceEnd)) });
            Modes.RegisterScenes();
            Engine.RegisterScene("Assets/GCU3/Scenes/Topologies/" + TopologyScene + ".unity", scene => Obj("Topology"));
            Engine.RegisterScene("Assets/GCU3/Scenes/Tracks/" + TrackScene + ".unity", scene => TrackFrance.Build());
        }

        /// <summary>The free play's race list: the race, its country, the anatomies in order, the solo and
        /// split-screen race modes (the classic race and the other modes, Modes).</summary>
        public static ScriptableObject FreePlayRaceListSettings() => Asset("Drasario.GCU3.GameModes.Common.FreePlayRaceListSettings",
            ("_raceDescriptionUniqueIdsList", Modes.Races(Race)),
            ("_countriesOrderList", new object[] { France }),
            ("_raceAnatomiesOrderList", new object[] { "Sprint", "Loop", "Highway" }),
            ("_raceAnatomySettingsList", new object[]
            {
                F(("_raceAnatomy", "Sprint"), ("_nameLocalizedString", F(("_identifier", "FREEPLAY_SPRINT"))) ),
                F(("_raceAnatomy", "Loop"), ("_nameLocalizedString", F(("_identifier", "FREEPLAY_LOOP"))) ),
                F(("_raceAnatomy", "Highway"), ("_nameLocalizedString", F(("_identifier", "FREEPLAY_HIGHWAY"))) ),
            }),
            ("_soloRaceModeInfos", RaceModes()),
            ("_splitscreenRaceModeInfos", RaceModes()));

        /// <summary>How the race modes are named and shown (the classic race and the other modes).</summary>
        public static ScriptableObject RaceModeUISettings() => Asset("Drasario.GCU3.GameModes.Common.GCU3RaceModeUISettings",
            ("_settings", Modes.UISettings(F(("_gamemode", Classic), ("_localizedRaceModeName", F(("_identifier", "RACEMODE_CLASSIC"))),
                ("_objectiveLocalizedText", F(("_identifier", "RACEMODE_CLASSIC_OBJECTIVE")))))));

        /// <summary>The style points' one rank, for any score, with its icon (blank art).</summary>
        public static ScriptableObject VisualScores()
        {
            const string icon = "Assets/GCU3/UI/StylePoints/StylePointsIcon.png";
            Addressables.RegisterAsset(Guid(icon), Sprite.Create(new Texture2D(1, 1) { name = "StylePointsIcon" }, new Rect(0, 0, 1, 1), Vector2.zero));
            return Asset("Drasario.GCU3.Vehicle.VisualScoreDatabase", ("_visualScoreSettings", new object[] { Asset("Drasario.GCU3.Vehicle.VisualScoreSettings",
                ("_uniqueId", 1), ("_minVisualScore", 0), ("_maxVisualScore", int.MaxValue), ("_iconAssetRef", Guid(icon))) }));
        }

        /// <summary>How a vehicle's performance index is computed from its statistics: the time to 150 km/h, the braking
        /// distance from 200 km/h and the mean speed in the three curves, each rated 0 to 1000, the index between 100 and 999.</summary>
        public static ScriptableObject VehicleStatisticsConfiguration() => Asset("Drasario.Racing.Vehicle.Statistics.DefaultVehicleStatisticsConfiguration",
            ("_minPI", 100f), ("_maxPI", 999f),
            ("_acceleration", F(("MinSubPI", 0f), ("MaxSubPI", 1000f), ("MinValue", 30f), ("MaxValue", 4f), ("Weight", 1f))),
            ("_braking", F(("MinSubPI", 0f), ("MaxSubPI", 1000f), ("MinValue", 250f), ("MaxValue", 100f), ("Weight", 1f))),
            ("_handling", F(("MinSubPI", 0f), ("MaxSubPI", 1000f), ("MinValue", 40f), ("MaxValue", 200f), ("Weight", 1f))));

        /// <summary>How far the parts and the passives move a vehicle's characteristics, for its statistics.</summary>
        public static ScriptableObject DynamicCharacteristicRepartition() => Asset("Drasario.GCU3.Vehicle.DynamicCharacteristicRepartition",
            ("_partsMaximumInfluence", 0.8f), ("_passivesMaximumInfluence", 0.2f));

        /// <summary>The free play's vehicles: a slot for each vehicle of the catalog, with one preset of its model.</summary>
        public static ScriptableObject FreeplayVehiclePresetBank()
        {
            var slots = new object[Vehicles.Length];
            for (int i = 0; i < Vehicles.Length; i++)
            {
                ScriptableObject preset = Asset("Drasario.GCU3.Vehicle.Configuration.VehiclePreset", ("_configuration", F(("_modelUniqueId", Vehicles[i].model))));
                preset.name = "FreePlay_" + Vehicles[i].model;
                slots[i] = F(("VehicleDescriptionId", Vehicles[i].vehicle), ("VehiclePresets", new object[] { F(("Preset", preset)) }));
            }
            return Asset("Drasario.GCU3.Vehicle.Configuration.FreeplayVehiclePresetBank", ("_uniqueId", 6001), ("_vehiclePresets", slots));
        }

        /// <summary>How the players' controllers drive a vehicle (the game settings container holds it): the keyboard's
        /// and the gamepad's modules, each for its control mode (the mode of the device last used) and reading its
        /// maps' actions (the keyboard the default vehicle map, the gamepad its profiles' maps, of which the device
        /// profile handler enables one), and the vibration flag that the race sets from the options.</summary>
        public static ScriptableObject GameControllerSettings()
        {
            ScriptableObject keyboard = Asset("Drasario.Racing.Controller.KeyboardControllerMode"), gamepad = Asset("Drasario.Racing.Controller.GamepadControllerMode");
            return Asset("Drasario.Game.Actor.Controller.GameControllerSettings",
                ("_vehicleControllerSettings", Asset("Drasario.Game.Actor.Controller.ActorControllerSettings",
                    ("_prefferedKeyboardMouseControlMode", keyboard), ("_prefferedGamepadControlMode", gamepad),
                    ("_gameControllerModulesSettings", new object[]
                    {
                        Asset("Drasario.GCU3.GameController.GCU3KeyboardVehicleControllerModuleSettings", ("_supportedControllerMode", new object[] { keyboard }),
                            ("_vehicleControllerActionSettings", VehicleActions("VehicleProfile_default"))),
                        Asset("Drasario.GCU3.GameController.GCU3GamepadVehicleControllerModuleSettings", ("_supportedControllerMode", new object[] { gamepad }),
                            ("_vehicleControllerActionSettings", VehicleActions("VehicleGamepadProfile_1", "VehicleGamepadProfile_2", "VehicleGamepadProfile_3",
                                "VehicleGamepadProfile_4", "VehicleGamepadProfile_5", "VehicleGamepadProfile_joycon"))),
                    }),
                    ("_defaultGameControllerConfigFlags", new object[0]))),
                ("_controllerConfigurationFlags", new object[] { Asset("Drasario.Game.Actor.Controller.VibrationConfigFlag") }));
        }

        /// <summary>The vehicle's actions that the modules' handlers read, each from every map given.</summary>
        private static ScriptableObject VehicleActions(params string[] maps)
        {
            object[] Of(string action) => System.Array.ConvertAll(maps, map => (object)Inputs.Action(map + "/" + action));
            return Asset("Drasario.GCU3.GameController.GCU3VehicleControllerActionSettings",
                ("_steering", Of("Steering")), ("_accelerate", Of("Accelerate")), ("_brake", Of("Brake")), ("_handBrake", Of("Handbrake")),
                ("_shiftUp", Of("ShiftUp")), ("_shiftDown", Of("ShiftDown")), ("_rearCamera", Of("RearCamera")), ("_changeCamera", Of("ChangeCamera")),
                ("_startEngine", Of("StartEngine")), ("_stopEngine", Of("StopEngine")), ("_radioNext", Of("RadioNext")),
                ("_radioPrevious", Of("RadioPrevious")), ("_orbitalCamera", Of("OrbitalCamera")), ("_cockpitCamera", Of("CockpitCamera")));
        }

        /// <summary>The prices and visual scores of the vehicles (the dealer's cars, Career.Prices), their parts and paints, and the
        /// buildings' ranks (none listed yet; a vehicle without a price has no visual score).</summary>
        public static ScriptableObject ItemPricesData() => Asset("Drasario.GCU3.Currency.ItemPricesData",
            ("_vehicleCosmeticPartCurrencyData", Asset("Drasario.GCU3.Currency.VehiclePartCurrencyData")),
            ("_vehiclePerformancePartCurrencyData", Career.Prices.PerformancePartCurrencyData()),
            ("_vehiclePaintCurrencyData", Asset("Drasario.GCU3.Currency.VehiclePaintCurrencyData")),
            ("_vehicleModelCurrencyData", Career.Prices.VehicleModelCurrencyData()),
            ("_buildingRankCurrencyData", Career.Prices.BuildingRankCurrencyData()));

        /// <summary>The race modes' icons (each mode's, blank).</summary>
        public static ScriptableObject RaceGameModeDynamicImagesSettings() => Asset("Drasario.GCU3.UI.RaceGameModeDynamicImagesSettings",
            ("_gameModeImageReferences", System.Array.ConvertAll(Modes.List(Classic), mode => (object)F(("_gameMode", mode)))));

        /// <summary>The race selection menus container: the race mode, race (its map's building: the shop's race building) and
        /// race settings menus, each on a child object of its own, hidden until the game shows it.</summary>
        public static void Container(GameObject root)
        {
            Add(root, "UnityEngine.Canvas");
            Add(root, "Drasario.GCU3.UI.RaceSelectionMenusContainer",
                ("_raceModeSelectionMenu", Menu(root, "Drasario.GCU3.UI.RaceModeSelectionMenu")),
                ("_raceSelectionMenu", Menu(root, "Drasario.GCU3.UI.RaceSelectionMenu", null, ("_mapBuildingBlueprintUniqueID", BuildingData.RaceBuilding))),
                ("_raceSettingsMenu", RaceSettingsMenu(root)));
        }

        /// <summary>The race settings menu, with its confirm button (its click calls the menu's handler).</summary>
        private static Component RaceSettingsMenu(GameObject root)
        {
            GameObject menu = Obj("RaceSettingsMenu", root.transform, true);
            Component handler = Add(menu, "Drasario.GCU3.UI.RaceSettingsMenu");
            Button confirm = MenuParts.Button(menu, "ConfirmButton", "CONFIRM", handler, "OnButtonConfirmPressed");
            return Menu(root, "Drasario.GCU3.UI.RaceSettingsMenu", menu, ("_confirmButton", confirm), ("_defaultSelectable", confirm));
        }

        /// <summary>The play mode selection of the title screen's container: alone or split screen, each a button whose
        /// click calls the menu's handler with its choice, as the inspector binds it.</summary>
        public static Component PlayModeSelectionMenu(GameObject root)
        {
            GameObject menu = Obj("PlayModeSelectionMenu", root.transform, true);
            Component handler = Add(menu, "Drasario.GCU3.UI.PlayModeSelectionMenu");
            Button alone = PlayModeButton(menu, "AloneButton", "ALONE", handler, false);
            Button split = PlayModeButton(menu, "SplitscreenButton", "SPLITSCREEN", handler, true);
            MenuParts.Column(alone, split);
            return TitleScreen.HiddenMenu(menu, "Drasario.GCU3.UI.PlayModeSelectionMenu", ("_defaultSelectable", alone), ("_splitscreenButton", split));
        }

        private static Button PlayModeButton(GameObject menu, string name, string label, Component handler, bool splitscreen)
        {
            GameObject button = Obj(name, menu.transform, true);
            MenuParts.Text(button, "Label", label);
            return (Button)Add(button, "UnityEngine.UI.Button", ("m_OnClick", F(("m_PersistentCalls", F(("m_Calls", new[] { F(("m_Target", handler),
                ("m_MethodName", "OnPlayModeSelected"), ("m_Mode", "Bool"), ("m_Arguments", F(("m_BoolArgument", splitscreen)))) }))))));
        }

        /// <summary>The vehicle selection menu, hidden until the game shows it.</summary>
        public static void VehicleSelectionMenu(GameObject root)
        {
            Menu(root, "Drasario.GCU3.UI.VehicleSelectionMenu", root,
                ("_vehicleConfirmationPopupTitle", F(("_identifier", "VEHICLE_SELECTION_CONFIRM"))));
        }

        /// <summary>The decades of the vehicles' years (the 1990s and 2000s), each with its icon (blank art).</summary>
        public static ScriptableObject Decades()
        {
            var decades = new object[2];
            for (int i = 0; i < decades.Length; i++)
            {
                int from = 1990 + 10 * i;
                string icon = $"Assets/GCU3/UI/Decades/Decade{from}.png";
                Addressables.RegisterAsset(Guid(icon), Sprite.Create(new Texture2D(1, 1) { name = "Decade" + from }, new Rect(0, 0, 1, 1), Vector2.zero));
                decades[i] = F(("_yearRange", F(("_min", from), ("_max", from + 9))), ("_decadeIconRef", Guid(icon)));
            }
            return Asset("Drasario.GCU3.UI.DecadeUISettingsContainer", ("_decadeUISettings", decades));
        }

        /// <summary>The split screen's vehicle selection menu (a vehicle selection for each player, its vehicle's bio with the
        /// decade's icon), hidden until the game shows it.</summary>
        public static void SplitVehicleSelectionMenu(GameObject root)
        {
            Menu(root, "Drasario.GCU3.UI.SplitVehicleSelectionMenu", root, ("_startRaceInputActionReference", Inputs.Action("UI/Menu")));
            // Each player's selection goes back (or undoes its choice) on the cancel action.
            foreach (Component player in root.GetComponentsInChildren(Find("Drasario.GCU3.UI.VehicleSelectionUI"), true))
                Set(player, ("_cancelActionReference", Inputs.Action("UI/Cancel")));
            foreach (Component tag in root.GetComponentsInChildren(Find("Drasario.GCU3.UI.DecadeTag"), true))
                Set(tag, ("_decadeSettingsContainer", Decades()));
        }

        /// <summary>A menu and its parts down to the item buttons' own parts (list, panel, button, its handlers).</summary>
        public static Component Menu(GameObject parent, string typeName, GameObject on = null, params (string, object)[] fields)
        {
            GameObject menu = on ?? Obj(typeName.Substring(typeName.LastIndexOf('.') + 1), parent.transform, true);
            var all = new (string, object)[fields.Length + 1];
            all[0] = ("_defaultBehaviourOnEnable", "Hide");
            fields.CopyTo(all, 1);
            Component component = AddWired(menu, typeName, 8, all);
            // A localized text sits on the text it fills.
            foreach (Component text in menu.GetComponentsInChildren(Find("Drasario.Core.UI.LocalizedTextMeshPro"), true))
            {
                Add(text.gameObject, "TMPro.TextMeshProUGUI");
            }
            // The race settings: the free play's parameters (the classic race offers its opponents' count, category and
            // difficulty, Opponents) and a panel with its option selector for each setting.
            foreach (Component settings in menu.GetComponentsInChildren(Find("Drasario.GCU3.UI.RaceSettingsMenu"), true))
            {
                Set(settings, ("_freePlayRaceSettingsParameters", Asset("Drasario.GCU3.UI.FreePlayRaceSettingsParameters", System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Prepend(Opponents.RaceSettings, ("_freePlayRaceSettingsList", new object[]
                        { F(("_raceMode", Classic), ("_opponentNumber", true), ("_vehicleCategory", true), ("_opponentDifficulty", true)) }))))));
                foreach (string panel in new[] { "_opponentCountPanel", "_lapCountPanel", "_vehicleCategoryPanel", "_opponentDifficultyPanel",
                    "_gameModeDifficultyPanel", "_timeOfTheDayPanel", "_trafficDensityPanel" })
                {
                    GameObject panelObject = Obj(panel.TrimStart('_'), settings.transform, true);
                    Set(settings, (panel, F(("_panel", panelObject),
                        ("_optionSelector", AddWired(Obj("OptionSelector", panelObject.transform, true), "Drasario.GCU3.UI.OptionSelector", 4)))));
                }
            }
            // Each list lays its items out in a column (the layout group and size fitter that the panel looks up on its
            // items container), each item of its own height, so navigation finds the next item by its position.
            foreach (Component panel in menu.GetComponentsInChildren(Find("Drasario.GCU3.UI.ScrollableItemsPanel"), true))
            {
                GameObject container = ((Component)Get(panel, "_itemsContainer")).gameObject;
                Add(container, "UnityEngine.UI.VerticalLayoutGroup", ("m_ChildControlHeight", false), ("m_ChildForceExpandHeight", false));
                Add(container, "UnityEngine.UI.ContentSizeFitter", ("m_VerticalFit", "PreferredSize"));
                ((RectTransform)((Component)Get(panel, "_defaultItemButtonPrefab")).transform).sizeDelta = new Vector2(400, 80);
            }
            // Each item button of the lists is a button whose click calls its handler.
            foreach (Component item in menu.GetComponentsInChildren(Find("Drasario.GCU3.UI.ItemButton"), true))
            {
                if (item.GetComponent<Button>() == null) Add(item.gameObject, "UnityEngine.UI.Button", ("m_OnClick", MenuParts.Click(item, "OnButtonPressed")));
            }
            // A vehicle's bio shows the icon of the vehicle's decade.
            foreach (Component tag in menu.GetComponentsInChildren(Find("Drasario.GCU3.UI.DecadeTag"), true))
            {
                Set(tag, ("_decadeSettingsContainer", Decades()));
            }
            // The race's restrictions are shown with the tags of the restriction UI configuration.
            foreach (Component panel in menu.GetComponentsInChildren(Find("Drasario.GCU3.UI.RaceRestrictionPanel"), true))
            {
                Set(panel, ("_uiConfiguration", RestrictionUIConfiguration()));
            }
            // The car card: its statistics panel (the formater's ranges, and a gauge with its value and delta texts for each
            // statistic) and its bio panel (the region's name, the year and the style points as texts beside the tags' blank
            // icons, and the trivia), each the panel of a tab of the card's cyclic tab group: the bio's first, the statistics'
            // second (the workshops' indexes), shown first.
            foreach (Component gauges in menu.GetComponentsInChildren(Find("Drasario.GCU3.UI.PerformancePartGaugesPanel"), true))
            {
                Set(gauges, ("_formater", StatisticsFormater()), ("_gaugesToShowSettings", Asset("Drasario.GCU3.UI.StatisticGaugesToShowByPartType")));
                var statistics = (GameObject)Get(gauges, "_statisticsPanel");
                foreach (string list in new[] { "_speedGauges", "_accelerationGauges0To100Kph", "_accelerationGauges0To200Kph", "_horsePowerGauges",
                    "_weightPerHorsePowerGauges", "_brakeGauges", "_handlingGauges", "_weightGauges", "_piDifferentialUI" })
                {
                    GameObject gauge = Obj(list.TrimStart('_'), statistics.transform, true);
                    Set(gauges, (list, new object[] { Add(gauge, "Drasario.GCU3.UI.PerformanceDifferentialUI",
                        ("_valueText", MenuParts.Text(gauge, "Value", "")), ("_deltaText", MenuParts.Text(gauge, "Delta", ""))) }));
                }
                GameObject bio = ((Component)Get(gauges, "_vehicleBioPanel")).gameObject;
                Set(gauges, ("_regionLocalizedTexts", new object[] { Add(MenuParts.Text(bio, "Region", "").gameObject, "Drasario.Core.UI.LocalizedTextMeshPro") }),
                    ("_yearOfConstructionTexts", new object[] { MenuParts.Text(bio, "Year", "") }), ("_stylePointsTexts", new object[] { MenuParts.Text(bio, "StylePoints", "") }),
                    ("_vehicleCategoryComponents", new object[0]));
                var tabGroup = (Component)Get(gauges, "_tabGroup");
                Set(tabGroup, ("_isCyclic", true), ("_defaultSelectionIndex", 1), ("_staticTabList", new object[] {
                    Add(Obj("BioTab", tabGroup.transform, true), "Drasario.CoreUI.Tab", ("_toggableObject", bio)),
                    Add(Obj("StatisticsTab", tabGroup.transform, true), "Drasario.CoreUI.Tab", ("_toggableObject", statistics)) }));
            }
            return component;
        }

        private static ScriptableObject _statisticsFormater;

        /// <summary>The statistics formater: the range of each statistic (speeds, distances and weights in m/s, m and kg).</summary>
        private static ScriptableObject StatisticsFormater() => _statisticsFormater != null ? _statisticsFormater :
            _statisticsFormater = Asset("Drasario.GCU3.UI.VehicleStatisticsFormater",
                ("_maxSpeedMin", F(("_value", 150f / Drasario.Core.Speed.MS_TO_KMH))), ("_maxSpeedMax", F(("_value", 400f / Drasario.Core.Speed.MS_TO_KMH))),
                ("_accelerationMin", 2f), ("_accelerationMax", 15f), ("_brakeMin", F(("_value", 25f))), ("_brakeMax", F(("_value", 60f))),
                ("_handlingMin", 0f), ("_handlingMax", 10f), ("_horsePowerMin", 50f), ("_horsePowerMax", 1000f),
                ("_weightMin", F(("_value", 700f))), ("_weightMax", F(("_value", 2500f))));

        private static ScriptableObject _restrictionUIConfiguration;

        /// <summary>The restriction UI configuration: a prefab for each kind of restriction tag, blank.</summary>
        private static ScriptableObject RestrictionUIConfiguration() => _restrictionUIConfiguration != null ? _restrictionUIConfiguration :
            _restrictionUIConfiguration = Asset("Drasario.GCU3.UI.CarRestrictionUIConfiguration",
                ("_carRestrictionPrefab", Tag("Drasario.GCU3.UI.CarRestrictionTag")),
                ("_stylePointsRestrictionPrefab", Tag("Drasario.GCU3.UI.StylePointsTag")),
                ("_decadeRestrictionPrefab", Tag("Drasario.GCU3.UI.DecadeTag")),
                ("_regionDescriptionTag", Tag("Drasario.GCU3.UI.RegionTag")),
                ("_categoryComponentTag", Tag("Drasario.GCU3.UI.VehicleCategoryComponent")),
                ("_constructorTagPrefab", Tag("Drasario.GCU3.UI.ConstructorTag")));

        private static Component Tag(string typeName)
        {
            Component tag = null;
            Engine.CreatePrefab(typeName.Substring(typeName.LastIndexOf('.') + 1), root => tag = AddWired(root, typeName, 3), true);
            return tag;
        }

        private static Fields RaceModes() => F(("_sectionInfosList", new object[] { F(("_raceModesList", Modes.List(Classic))) }));
    }
}
