/*
 * Game mode module that spawns a free roam camera. The base class receives the camera prefab
 * reference from the settings, and when the game mode starts, the spawned instance is moved to the
 * configured starting position. Delete clears the settings and the floor collider before the base
 * cleanup runs.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.Camera
{
public sealed partial class FreeRoamCameraModule : IGameModePrefabSpawnerModule<ClubCamera>
{
    private MeshCollider _floor;
    private FreeRoamCameraModuleSettings _settings;

    public FreeRoamCameraModule(IGameMode gameMode, FreeRoamCameraModuleSettings settings, MeshCollider floor, bool preload) :
        base(gameMode, settings.CameraPrefabRef, preload)
    {
        _settings = settings;
        _floor = floor;

        PrefabInstantiated += OnPrefabInstantiated;
    }

    public override void Delete()
    {
        _settings = null;
        _floor = null;
        base.Delete();
    }

    public override void OnGameModeStart()
    {
        base.OnGameModeStart();
        PrefabInstance.transform.position = _settings.StartingWorldPosition;
    }
}
}
