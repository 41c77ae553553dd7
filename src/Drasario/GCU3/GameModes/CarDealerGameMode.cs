/*
 * Car dealer game mode: BuildModules registers its modules, taking most of their settings from
 * CarDealerGameModeSettings and three menu parameter sets from serialized fields. During prestart
 * it queues an extra operation that activates the main camera at the world origin and waits a set
 * delay, so gameplay is shown only after that wait.
 */
using Drasario.Common;
namespace Drasario.GCU3.GameModes
{
  using System.Collections;
  using UnityEngine;
  using Drasario.Core;
  using Drasario.Core.Game;
  using Drasario.Core.Inputs;
  using Drasario.GCU3.Game;
  using Drasario.GCU3.GameModes.Common;
  using Drasario.GCU3.GameModes.CarDealer;
  using Drasario.GCU3.GameModes.Modules;
  using Drasario.Game.Camera;
  using Drasario.GCU3.Game.CarDealer;

  public sealed class CarDealerGameMode : IGameMode
  {
    #region editor
    /// <summary>
    /// Seconds the prestart wait operation waits once the camera is active; at zero the wait ends
    /// on its first check.
    /// </summary>
    [TooltipAttribute("Delay in sec between GameModePrestart operations finishes and gameplay is actualy displayed")]
    [SerializeField] float _waitingDelay = 2f;

    [SerializeField] ModalConfirmMenuModuleParameters _modalConfirmMenuModuleParameters;
    [SerializeField] SkippableCinematicMenuModuleParameters _skippableCinematicMenuModuleParameters;
    [SerializeField] VehicleInteriorViewMenuModuleParameters _vehicleInteriorViewMenuModuleParameters;
    #endregion

    #region life cycle
    /// <summary>
    /// CursorSelectionModule looks up CameraHandlerModule, and CarDealerMenuContainerModule looks
    /// up VehicleAquirementCinematicModule, when the mode starts, so those modules must stay
    /// registered here.
    /// </summary>
    protected override void BuildModules()
    {
      base.BuildModules();

      CarDealerGameModeSettings settings = ModeSettings as CarDealerGameModeSettings;

      // Modules

      // Vehicle mapper
      TryAddModule(new CarDealerVehicleMapperModule(this));

      // Camera Handler
      TryAddModule(new CameraHandlerModule(this, settings.CarDealerCameraHandlerSettings, true));

      // cursor handler
      TryAddModule(new CursorSelectionModule<CarDealerStation>(this));

      // QuickNav
      TryAddModule(new CarDealerQuickNavModule(this, settings.QuickNavigationSettings));

      // Main menu
      TryAddModule(new CarDealerMenuContainerModule(this, settings.CarDealerMenuContainerSettings, true));

      // ModalConfirmMenuModule
      TryAddModule(new ModalConfirmMenuModule(this, _modalConfirmMenuModuleParameters, true));

      // Skippable cinematic
      TryAddModule(new SkippableCinematicMenuModule(this, _skippableCinematicMenuModuleParameters, true));

      // VehicleInteriorView
      TryAddModule(new VehicleInteriorViewMenuModule(this, _vehicleInteriorViewMenuModuleParameters, true));

      // car dealer road
      TryAddModule(new CarDealerStationModule(this, settings));

      // Vehicle Aquirement Cinematic
      TryAddModule(new VehicleAquirementCinematicModule(this, settings.VehicleAquirementCinematicSettings, true));

      // options
      TryAddModule(new OptionsMenusContainerModule(this, settings.OptionMenuParameters, true));

      // Are some passives unlocked?
      TryAddModule(new PassivesGamemodeModule(this));

      // Add Outliner module
      TryAddModule(new OutlinerGameModeModule(this));
    }

    /// <summary>
    /// The wait is added to the required operations, so prestart counts as done only after it
    /// finishes.
    /// </summary>
    protected override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
    {
      base.OnGameModePreStart(ref gameModeRequiredOperations);

      // in premium look, models fade in too early.
      // so let's wait second after high loading finished to start it

      IAsyncOperation waitOperation = new IAsyncOperation(WaitXSecondsCoroutine(), $"Wait {_waitingDelay} seconds");
      if (waitOperation != null)
      {
        gameModeRequiredOperations.AddOperation(waitOperation);
      }
    }

    /// <summary>
    /// Runs as a coroutine: the main frame's camera is reset to the origin and enabled, then one
    /// frame is yielded per loop until the delay has passed.
    /// </summary>
    private IEnumerator WaitXSecondsCoroutine()
    {
      // Set camera active, so we can see the cubes while we are loading.
      Camera mainCamera = CameraManager.Instance.GetMainFrame().Camera;
      mainCamera.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
      mainCamera.gameObject.SetActive(true);
      mainCamera.enabled = true;

      // Frame times are summed; with the default 2 seconds at 60 frames per second, this yields
      // about 120 times.
      for (float timer = 0; timer < _waitingDelay; timer += Time.deltaTime)
      {
        yield return null;
      }
    }
    #endregion
  }
}
