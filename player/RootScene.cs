// The root scene, built in code as the scene file would hold it: the RootManager, the managers that
// the boot steps and the title screen reach, and the boot sequence with its serialized settings in their
// plainest form.
using System;
using System.Collections;
using UnityEngine;
using static Drasario.Player.SceneFile;

namespace Drasario.Player
{
    /// <summary>
    /// Build lays out the root scene's objects and hands the boot sequence to its caller. The
    /// Catalogs table supplies the catalog types that Build adds to the database manager.
    /// </summary>
    public static class RootScene
    {
        /// <summary>The catalogs the database manager holds: those the boot, the title screen and the race read, each
        /// with the data that Database.db holds for it (player/Database/, written by DatabaseFile).</summary>
        public static readonly (string type, Func<Fields> data)[] Catalogs =
        {
            ("Drasario.Core.Localization.LocalizationCatalog", LocalizationData.Data),
            ("Drasario.Game.OnBoarding.OnBoardingCatalog", OnBoardingData.Data),
            ("Drasario.GCU3.Catalogs.DialogStagesCatalog", OnBoardingData.Stages),
            ("Drasario.GCU3.Catalogs.CharacterCatalog", OnBoardingData.Characters),
            ("Drasario.GCU3.Catalogs.CountryCatalog", CountryData.Data),
            ("Drasario.GCU3.Catalogs.StoryCatalog", StoryData.Data),
            ("Drasario.GCU3.Catalogs.CarDealerCatalog", CarDealerData.Data),
            ("Drasario.GCU3.Catalogs.PassiveCatalog", CarDealerData.Passives),
            ("Drasario.GCU3.Catalogs.BuildingCatalog", BuildingData.Data),
            ("Drasario.GCU3.Catalogs.EngineerCatalog", BuildingData.Engineers),
            ("Drasario.GCU3.Catalogs.TopologiesCatalog", RaceData.Topologies),
            ("Drasario.GCU3.Catalogs.TracksCatalog", RaceData.Tracks),
            ("Drasario.GCU3.Catalogs.RacesCatalog", RaceData.RaceList),
            ("Drasario.GCU3.Catalogs.BackOnTrackTriggerRaceCatalog", RaceData.BackOnTrackTriggers),
            ("Drasario.Racing.Catalogs.VehicleCatalog", VehicleData.Data),
            ("Drasario.Racing.Catalogs.VehiclePartTypeCatalog", VehicleData.PartTypes),
            ("Drasario.Racing.Catalogs.VehiclePaintsCatalog", VehicleData.Paints),
            ("Drasario.Racing.Catalogs.VehiclePhysicsCatalog", VehiclePhysicsData.Data),
            ("Drasario.GCU3.Catalogs.BackOnTrackExecutionContextCatalog", VehiclePhysicsData.BackOnTrack),
            ("Drasario.Racing.Catalogs.WallImpactContextCatalog", VehiclePhysicsData.WallImpact),
            ("Drasario.Racing.Catalogs.WallDampingContextCatalog", VehiclePhysicsData.WallDamping),
            ("Drasario.Racing.Catalogs.AirContextCatalog", VehiclePhysicsData.Air),
            ("Drasario.GCU3.Catalogs.TrafficDynamicsCatalog", Traffic.DynamicsData),
            ("Drasario.Racing.Catalogs.Ai.VehicleAiSkillsCatalog", AiData.SkillsData),
            ("Drasario.Racing.Catalogs.Ai.VehicleAiSettingsCatalog", AiData.SettingsData),
            ("Drasario.GCU3.Catalogs.GCU3AiSettingsCatalog", AiData.Gcu3SettingsData),
            ("Drasario.GCU3.Catalogs.AiRevvCatalog", AiData.RevvData),
        };

        /// <summary>The managers, each on its own object of the root scene.</summary>
        private static readonly string[] Managers =
        {
            "Drasario.Core.FileSystem.FileSynchronizer",
            "Drasario.Core.DOTS.BlobAssetManager",
            "Drasario.DOTS.CommonDOTSManager",
            "Drasario.Physics.PhysicsManager",
            "Drasario.GCU3.Network.GCU3NetworkManager",
            "Drasario.Core.Game.SceneLoadManager",
            "Drasario.GCU3.Game.OnBoarding.GCU3OnBoardingManager",
            "Drasario.GCU3.Analytics.AnalyticsEventManager",
            "Drasario.Core.UI.MenuContextManager",
            "Drasario.GCU3.Inputs.GCU3RacingWheelManager",
            "Drasario.GCU3.Audio.GCU3MusicManager",
            "Drasario.Core.Inputs.DrasarioInputManager",
            "Drasario.Core.Audio.FMOD.UISoundManagerFMOD",
            "Drasario.GCU3.PlayGo.PlayGoManager",
            "Drasario.Core.Inputs.InputActionSpriteManager",
            "Drasario.Core.Inputs.TouchDeviceInputManager",
        };

        /// <summary>
        /// Objects are added in a fixed order: RootManager, the plain managers, the race root, the
        /// physics and audio managers, graphics and language, the game and mode managers, loading
        /// screens, inputs and the database. The boot sequence comes last and is passed to
        /// onBootSequence.
        /// </summary>
        public static void Build(Action<Component> onBootSequence)
        {
            Add(Obj("RootManager"), "Drasario.Common.RootManager");
            foreach (string manager in Managers)
            {
                // Each manager's object is named after the last segment of its type, so
                // "...FileSystem.FileSynchronizer" gives FileSynchronizer. None of these managers
                // takes fields.
                Add(Obj(manager.Substring(manager.LastIndexOf('.') + 1)), manager);
            }
            RaceRoot.Build();

            // The dynamics managers: the ground's collider takes the ground's category (the track's), which the
            // vehicles' ground rays collide with.
            Add(Obj("DynamicsManager"), "Drasario.Physics.Dynamics.DynamicsManager", ("_groundBelongsTo", TrackFrance.GroundCategory),
                ("_raycastBelongsTo", TrackFrance.GroundRaysCategory), ("_raycastCollidesWith", TrackFrance.GroundCategory));
            // The vehicle manager repeats the same pairing. Changing a category in one manager but
            // not the other leaves its rays and its ground out of step.
            Add(Obj("VehicleDynamicsManager"), "Drasario.Vehicle.VehicleDynamicsManager", ("_vehicleRaycastBelongsTo", TrackFrance.GroundRaysCategory),
                ("_vehicleRaycastCollideWith", TrackFrance.GroundCategory), ("_groundBelongTo", TrackFrance.GroundCategory));

            // The three snapshots are looked up by path through FMOD's RuntimeManager while the
            // scene is being built.
            Add(Obj("GCU3AudioManager"), "Drasario.GCU3.Audio.GCU3AudioManager", ("_neutralSnapshotEventRef", FMODUnity.RuntimeManager.PathToEventReference("snapshot:/Neutral")),
                ("_pauseSnapshotEventRef", FMODUnity.RuntimeManager.PathToEventReference("snapshot:/Pause")), ("_raceEndSnapshotEventRef", FMODUnity.RuntimeManager.PathToEventReference("snapshot:/RaceEnd")));
            Menus.OptionPanels.GraphicsSharedAssets(Obj("GCU3GraphicsSharedAssets"));
            // The white list holds only "eng", the one language the accessibility panel offers.
            Add(Obj("LanguageManager"), "Drasario.Core.Localization.LanguageManager", ("_whiteList", new[] { "eng" }));
            Add(Obj("GCU3GameManager"), "Drasario.GCU3.Game.GCU3GameManager", ("_gameSettingsContainer", Settings.GameSettingsContainer()));
            // The game starts in the title screen mode and scene. The rules list the title screen
            // mode with its scene attached, the classic race rule, then the car dealer and
            // performance shop modes with no scenes, and finally whatever Modes.Rules returns.
            // Concat keeps that order.
            Add(Obj("GCU3GameModeManager"), "Drasario.GCU3.Game.GCU3GameModeManager", ("_rulesSet", Asset("Drasario.Core.Game.GameModeRulesSet",
                ("_startingMode", TitleScreen.Mode), ("_startingScene", TitleScreen.SceneName),
                ("_rules", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(new object[] { F(("_mode", TitleScreen.Mode), ("_attachedScenes", new object[] { TitleScreen.SceneName })), RaceSelection.ClassicRule(),
                    F(("_mode", Career.CarDealer.Mode)), F(("_mode", Career.PerformanceShop.Mode)) }, Modes.Rules()))))));
            Add(Obj("PriorityManager"), "Drasario.GCU3.Game.PriorityManagement.PriorityManager", ("_settings", Settings.PriorityManagerSettings()));
            Achievements.Manager();

            // LoadingScreens builds both loading screen prefabs and returns the manager's fields.
            Add(Obj("GCU3LoadingScreenManager"), "Drasario.GCU3.Game.LoadingScreen.GCU3LoadingScreenManager", BootAssets.LoadingScreens());

            // Up to two players, side by side on one screen.
            Add(Obj("GCU3InputManager"), "Drasario.GCU3.Inputs.GCU3InputManager", ("_defaultInputActions", new[] { Inputs.Actions }));
            // The player input manager allows at most two players.
            Add(Obj("PlayerInputManager"), "Drasario.Core.Inputs.DrasarioPlayerInputManager", ("m_MaxPlayerCount", 2), ("m_PlayerPrefab", Inputs.PlayerPrefab()));

            // These are created once because the same assets go both into the database manager's
            // list and into the boot sequence. freePlayRaceListSettings is also passed to the
            // leaderboard database.
            ScriptableObject contentStoreParameters = Asset("Drasario.StoreContent.ContentStoreParameters");
            ScriptableObject leaderboardSettings = Menus.Leaderboards.Settings(), freePlayRaceListSettings = RaceSelection.FreePlayRaceListSettings();
            // PersistentPanelsParameters builds the persistent panels prefab while this list is
            // being filled.
            Component database = Add(Obj("DatabaseManager"), "Drasario.Core.FileSystem.DatabaseManager",
                ("_scriptableObjects", new[] { BootAssets.PersistentPanelsParameters(), contentStoreParameters, freePlayRaceListSettings, RaceSelection.RaceModeUISettings(),
                    RaceSelection.RaceGameModeDynamicImagesSettings(), RaceSelection.FreeplayVehiclePresetBank(),
                    RaceSelection.ItemPricesData(), Menus.OptionPanels.AssistanceAdjustmentSettings(), RaceRoot.RacingLineProjectSettings(),
                    RaceRoot.RaceMarkerModelSetContainer(), Opponents.VehiclePresetBankContainer(),
                    RaceSelection.VisualScores(), RaceSelection.DynamicCharacteristicRepartition(), RaceSelection.VehicleStatisticsConfiguration(),
                    Menus.Leaderboards.Database(leaderboardSettings, freePlayRaceListSettings), Traffic.SettingsContainer(),
                    Career.Prices.CurrencyTypeDataMapper(), Career.Prices.CurrencyTypeDataSettings(), Career.PerformanceShop.PartOpenerCarLinker(),
                    Career.PerformanceShop.PartsGroupData(), Career.PerformanceShop.PartAvailablePerCountry(),
                    Career.CareerRace.RegionSettingsContainer() }));
            // Catalogs are added only when the database's _catalogs field is an IList. Each one is
            // a fresh asset of the listed type, in table order, and only the type is read here.
            if (Get(Get(database, "_database"), "_catalogs") is IList catalogs)
            {
                foreach (var catalog in Catalogs) catalogs.Add(Asset(catalog.type));
            }

            // Building the splashes parameters also registers the splash clips and builds their
            // canvas. Login settings hold a single Steam entry, and the store achievements
            // parameters a single Steam parameter.
            Component boot = Add(Obj("BootSequence"), "Drasario.GCU3.Game.Boot.GCU3BootSequence",
                ("_splashesStepParameters", BootAssets.SplashesParameters()),
                ("_loginSettingsSerializedDatabase", Asset("Drasario.StoreCommon.LoginSettingsSerializedDatabase",
                    ("_loginSettings", new[] { New("Drasario.StoreCommon.Steam.SteamSerializedLoginSettings") }))),
                ("_leaderboardsSettingsDatabase", leaderboardSettings),
                ("_contentStoreParameters", contentStoreParameters),
                ("_storeAchievementsParameters", Asset("Drasario.StoreAchievement.DefaultStoreAchievementsParameters",
                    ("_parameters", new[] { Achievements.SteamParameter() }))));
            // onBootSequence runs only when the boot sequence component was created.
            if (boot != null) onBootSequence(boot);
        }
    }
}
