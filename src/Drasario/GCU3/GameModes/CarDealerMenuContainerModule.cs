/*
 * UI module that spawns the car dealer menu container prefab, then initializes and shows its menu
 * once the game mode starts. It also offers a PurshaseCinematicFinished event, forwarded from the
 * vehicle acquirement cinematic module it finds at start, and it drops both the module reference
 * and all subscribers when the mode stops.
 */
namespace Drasario.GCU3.GameModes
{
  using System;
  using Drasario.Core.Game;
  using GCU3.Game;
  using GCU3.UI.CarDealer;
  using Drasario.Core;
  using GCU3.GameModes.Modules;
  using Drasario.Common;

  public sealed class CarDealerMenuContainerModule : IGameModeUIModule<CarDealerMenuContainer>
  {
    private VehicleAquirementCinematicModule _vehicleAquirementCinematicModule = null;
    private Action _purshaseCinematicFinishedEvent = null;

    /// <summary>
    /// The add accessor removes before it adds, so a handler added twice is still called only once.
    /// </summary>
    public event Action PurshaseCinematicFinished
    {
      add
      {
        _purshaseCinematicFinishedEvent -=  value;
        _purshaseCinematicFinishedEvent +=  value;
      }

      remove
      {
        _purshaseCinematicFinishedEvent -=  value;
      }
    }

    public CarDealerMenuContainerModule(IGameMode gameMode, CarDealerMenuContainerModuleSettings settings, bool preload)
        : base(gameMode, settings.ContainerPrefabRef, preload)
    {

    }

    /// <summary>
    /// Handles a single cinematic end: it unhooks itself from the cinematic module, then notifies
    /// the subscribers.
    /// </summary>
    private void OnPurchaseCinematicFinished()
    {
      _vehicleAquirementCinematicModule.CinematicFinished -= OnPurchaseCinematicFinished;

      _purshaseCinematicFinishedEvent?.Invoke();
    }

    #region life cycle
    public override void OnGameModeStart()
    {
      base.OnGameModeStart();
      // A missing cinematic module is only logged, and the menu is still initialized and shown.
      if(GameMode.TryGetFirstModuleOfType(out _vehicleAquirementCinematicModule) == false)
      {
        IDrasarioLogger.LogError<GCU3Tags.UI>("No VehicleAquirementCinematicModule : can't start a cinematic");
      }

      PrefabInstance.CarDealerMenu.Initialize();
      PrefabInstance.CarDealerMenu.Show();
    }

    /// <summary>
    /// Subscribers are cleared here, so anything that wants the event after a restart must
    /// subscribe again.
    /// </summary>
    public override void OnGameModeStop()
    {
      if(_vehicleAquirementCinematicModule != null)
      {
        _vehicleAquirementCinematicModule.CinematicFinished -= OnPurchaseCinematicFinished;
        _vehicleAquirementCinematicModule = null;
      }
      _purshaseCinematicFinishedEvent = null;

      base.OnGameModeStop();
    }
    #endregion
  }
}
