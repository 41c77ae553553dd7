/*
 * Game mode module that spawns the camera handler prefab from its settings' asset reference and,
 * once the game mode starts, initializes it and switches to its first camera.
 */
namespace Drasario.GCU3.GameModes
{
  using Drasario.Core;
  using Drasario.Core.Game;
  using Drasario.GCU3.Game;

  public sealed class CameraHandlerModule : IGameModePrefabSpawnerModule<CameraHandler>
  {
    #region life cycle
    public CameraHandlerModule(IGameMode gameMode, CameraHandlerModuleSettings settings, bool preload)
        : base(gameMode, settings.CameraHandlerPrefabRef, preload)
    {
    }

    public override void OnGameModeStart()
    {
      base.OnGameModeStart();

      // Initialized before the switch so that camera index 0 is selected on a set-up handler.
      PrefabInstance.Initialize();
      PrefabInstance.SwitchToCameraAtIndex(0);
    }
    #endregion
  }
}
