/*
 * Sets up and tears down the DOTS-side racing line for a race. The constructor finds the racing
 * line container for the track direction and loads the route configuration and racer registration
 * blobs from BlobAssetManager. It stores both blobs on one new entity tagged
 * RacingLineManagementTag, and Delete destroys every entity with that tag. Between game mode start
 * and stop the module follows the saved racing line visibility option, and when a traffic module
 * is present the hero's racing line is also registered with the traffic cars.
 */
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;

// Drasario.RacingLine_RacingLineDOTS asmdef access
using Drasario.RacingLine.DOTS;

using Unity.Collections;
using Unity.Entities;

using UnityEngine;

using Drasario.Core.Game;
using Drasario.Core.DOTS;
using Drasario.DOTS;
using Drasario.Racing.Game;
using Drasario.GCU3.Save;

namespace Drasario.GCU3.RaceMode
{
    public sealed class GCU3RacingLineManagementModule
        : IRacingLineManagementModule
    {
        // Settings IDs
        private const int ROUTE_CONFIGURATION_SETTINGS_ID = 0;
        /// <summary>
        /// Ids under which the blobs are looked up in BlobAssetManager; the route configuration and
        /// the registration parameters must each exist under their id or the constructor throws.
        /// </summary>
        private const int REGISTRATION_PARAMETERS_SETTINGS_ID = 1;

        // Route configuration attached to the RouteConfigurationBlobContainer singleton to link the different distance blobs
        private BlobAssetReference<RouteConfiguration> _routeConfiguration;

        // Parameters used to register new racers
        private BlobAssetReference<RacingLineRegistrationParametersBlob> _registrationParameters;

        // Fetching setup data from GCU3RaceModeData
        private GCU3GameSaveData _gameSaveData;

        public GCU3RacingLineManagementModule(IGameMode gameMode, TrackDescription trackDescription)
            : base(gameMode)
        {
            // Any exception while finding the container is logged with the first
            // RacingLineDOTSComponent in the scene as the context object, then rethrown so that
            // module construction fails.
            try
            {
                RacingLineComponentHelpers.TryGetRacingLineContainerFromScene(trackDescription.IsReversedTrack, out RacingLineDataContainer racingLineDataContainer);
                _racingLineDataContainer = racingLineDataContainer;
            }
            catch (System.Exception)
            {
                Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes>($"There was an exception with finding {nameof(RacingLineDataContainer)} in current scenes! Considered track is {trackDescription}." +
                    $"You may want to check presence or setup of the {nameof(RacingLineDOTSComponent)}.", Object.FindFirstObjectByType<RacingLineDOTSComponent>());

                throw;
            }

            // Both blobs must be loaded before the singleton entity is created, since that entity
            // copies the references held in _routeConfiguration and _registrationParameters.
            InitRouteConfiguration(ROUTE_CONFIGURATION_SETTINGS_ID);
            InitRegistrationSetting(REGISTRATION_PARAMETERS_SETTINGS_ID);

            InitializeRacingLineSingleton(_routeConfiguration);
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            // Override the raceing line component visibility according to the save data
            InitRacingLineVisibility();
        }

        /// <summary>
        /// Undoes the subscription made in InitRacingLineVisibility, so it relies on
        /// OnGameModeStart having run and set _gameSaveData.
        /// </summary>
        public override void OnGameModeStop()
        {
            _gameSaveData.RacingLineVisibilityChanged -= OnRacingLineVisibilityChanged;
            _gameSaveData = null;

            base.OnGameModeStop();
        }

        public override void Delete()
        {
            // Nothing DOTS-side to clean up when the DOTS manager is already gone, for example on scene
            // unload.
            if (!BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.HasInstance)
            {
                base.Delete();
                return;
            }

            // When the main world exists, every entity carrying RacingLineManagementTag is
            // destroyed through one query, which covers the entity created by
            // InitializeRacingLineSingleton.
            if (BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld() is { } dotsWorld)
            {
                EntityManager entityManager = dotsWorld.EntityManager;

                var query = new EntityQueryBuilder(Allocator.Temp)
                    .WithAllRW<RacingLineManagementTag>()
                    .Build(entityManager);

                entityManager.DestroyEntity(query);
            }

            base.Delete();
        }

        private void InitRouteConfiguration(int settingsId)
        {
            // Throws GameModuleException when no blob exists for the id, which stops the module's
            // construction.
            if (!BaseSceneSingleton<BlobAssetManager, SingletonNotAutoCreatable>.Instance.TryGetBlobAssetReference(settingsId, out _routeConfiguration))
            {
                throw new GameModuleException(nameof(GCU3RacingLineManagementModule), $"There is no RacingLineProjectSetting in the scriptable object part of GCU3DatabaseManager. Please add one and make sure a {nameof(RouteConfiguration)} exists with id {settingsId}.");
            }
        }

        // Get the basic parameters to add new racer
        private void InitRegistrationSetting(int settingsId)
        {
            if (!BaseSceneSingleton<BlobAssetManager, SingletonNotAutoCreatable>.Instance.TryGetBlobAssetReference(settingsId, out _registrationParameters))
            {
                throw new GameModuleException(nameof(GCU3RacingLineManagementModule), $"There is no RacingLineProjectSetting in the scriptable object part of GCU3DatabaseManager. Please add one and make sure a {nameof(RouteConfiguration)} exists with id {settingsId}.");
            }
        }

        /// <summary>
        /// Creates one entity holding both blob containers; its tag is what Delete later queries on
        /// to remove it.
        /// </summary>
        private void InitializeRacingLineSingleton(BlobAssetReference<RouteConfiguration> routeConfiguration)
        {
            EntityManager entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
            Entity antiCullingEntity = entityManager.CreateEntity();

            entityManager.AddComponent<RacingLineManagementTag>(antiCullingEntity);

            entityManager.AddComponentData<RouteConfigurationBlobContainer>(antiCullingEntity, new RouteConfigurationBlobContainer{Value = routeConfiguration});
            entityManager.AddComponentData<RacingLineRegistrationParametersBlobContainer>(antiCullingEntity, new RacingLineRegistrationParametersBlobContainer { blobReference = _registrationParameters});
        }

        /// <summary>
        /// Register the hero's racing line to the racing line analysis components of the traffic cars.
        /// </summary>
        protected override void InitializeVehicleRacingLine()
        {
            base.InitializeVehicleRacingLine();

            // Traffic is optional: without a TrafficManagementModule only the base initialization
            // runs.
            if (GameMode.TryGetFirstModuleOfType<RaceMode.Traffic.TrafficManagementModule>(out var trafficManagementModule))
            {
                GCU3.Traffic.TrafficCarModuleHelpers.AddRacingLineAnalysisComponent(trafficManagementModule, _racingLineDataContainer);
            }
        }

        /// <summary>
        /// Initialize the racing line visibility based on the user save
        /// </summary>
        private void InitRacingLineVisibility()
        {
            // Get the setup data
            _gameSaveData = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3OptionsSaveModule>().OptionsSaveData.GameSaveData;
            // Subscribing before applying the current value means later option changes also reach
            // the racing line while the mode runs.
            _gameSaveData.RacingLineVisibilityChanged += OnRacingLineVisibilityChanged;

            // Override the racing line singleton visibility
            OnRacingLineVisibilityChanged(_gameSaveData.RacingLineEnabled);
        }

        /// <summary>
        /// Forwards the saved visibility flag to the shared helper; it runs once at start and again
        /// on each change.
        /// </summary>
        private void OnRacingLineVisibilityChanged(bool enabled)
        {
            Race.GCU3RaceModeHelpers.SetRacingLineVisible(enabled);
        }
    }
}
