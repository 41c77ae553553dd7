/*
 * Drives the car dealer's free-roam camera from the menu's focus state. Initialize looks up the
 * camera handler and the quick-nav module on the current game mode. Gaining focus activates the
 * handler's current free-roam camera and caches its ClubCamera. Losing focus deactivates that
 * camera and drops the cache. MoveCamera forwards movement to the cached camera. Initialize has to
 * run before the first focus change, because EnableCameraFreeRoam uses the handler without a null
 * check.
 */
using Drasario.Common;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.GCU3.Game;
using Drasario.GCU3.Game.CarDealer;
using Drasario.GCU3.GameModes;
using Drasario.GCU3.GameModes.CarDealer;
using UnityEngine;

namespace Drasario.GCU3.UI.CarDealer
{
    public sealed class CarDealerMenu : IEdgeBarsMenu<CarDealerMenuContext>
    {
        #region Members
        private ClubCamera _cameraFreeRoam = null;
        private CameraHandler _carDealerCameraHandler = null;
        private CarDealerQuickNavModule _carDealerQuickNavModule = null;
        #endregion Members

        #region Methods
        protected override void OnDestroy()
        {
            _carDealerCameraHandler = null;
            _carDealerQuickNavModule = null;
            base.OnDestroy();
        }

        public void Initialize()
        {
            // When the game mode has no CameraHandlerModule, the handler stays null, so later
            // focus changes need this module to exist.
            if (GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out CameraHandlerModule carDealerCameraHandlerModule))
            {
                _carDealerCameraHandler = carDealerCameraHandlerModule.PrefabInstance;
            }

            GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _carDealerQuickNavModule);
        }

        public void MoveCamera(Vector2 moveVector)
        {
            // _cameraFreeRoam is assigned when free roam is enabled on focus enter.
            if (_cameraFreeRoam != null)
            {
                _cameraFreeRoam.Move(moveVector);
            }
        }

        protected override void _OnFocusEnter()
        {
            base._OnFocusEnter();
            EnableCameraFreeRoam(true);
        }

        protected override void _OnFocusExit()
        {
            base._OnFocusExit();
            EnableCameraFreeRoam(false);
        }

        private void EnableCameraFreeRoam(bool state)
        {
            _carDealerCameraHandler.CurrentFreeRoamCamera.gameObject.SetActive(state);
            // A camera is cached only while it is active, so MoveCamera does nothing after focus
            // exit.
            _cameraFreeRoam = state ? _carDealerCameraHandler.CurrentFreeRoamCamera.GetComponent<ClubCamera>() : null;
        }
        #endregion Methods
    }
}
