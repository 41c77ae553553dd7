/*
 * At game mode start, takes the camera confinement collider from the performance shop settings and
 * hands it to the free-roam camera of the performance shop game mode. When the game mode's
 * settings are another type, it logs an error and changes nothing.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Game.PerformanceShop;
using UnityEngine;

namespace Drasario.GCU3.GameModes.PerformanceShop
{
    public sealed class FreeRoamCameraConfinmentModule : IGameModeModule
    {
        private FreeRoamCameraConfinmentModuleParameters _parameters;

        public FreeRoamCameraConfinmentModule(IGameMode gameMode, FreeRoamCameraConfinmentModuleParameters parameters)
            : base(gameMode)
        {
            _parameters = parameters;
        }

        public override void OnGameModeStart()
        {
            base.OnGameModeStart();

            // The as cast yields null when the settings are another type, and the check below
            // catches that case.
            PerformanceShopGameModeSettings performanceShopSettings = GameMode.ModeSettings as PerformanceShopGameModeSettings;
            PerformanceShopGameMode performanceShopGameMode = GameMode as PerformanceShopGameMode;

            if (performanceShopSettings == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.PerformanceShop>(
                    GetType().Name,
                    $"No settings of type {typeof(PerformanceShopGameModeSettings)} found in gamemode : {GameMode.GetType()}",
                    null);

                return;
            }

            performanceShopGameMode.CameraFreeRoam.SetConfinmentCollider(performanceShopSettings.CameraConfinmentCollider);
        }
    }
}
