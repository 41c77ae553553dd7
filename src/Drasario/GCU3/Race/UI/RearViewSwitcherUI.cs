/*
 * Shows a rear camera view while a HUD button is held down. Initialize takes the RacingCamera from
 * the racer's vehicle. Update polls the button each frame and turns press and release edges into
 * DisplayRearViewHotspot and CancelCurrentHotSpot calls. The button is visible only while the hero
 * HUD's CameraOptionsPreventer is empty; the component subscribes to its changes in Start and
 * unsubscribes in OnDestroy.
 */
using System.Reflection;
using Drasario.Common;
using Drasario.CoreUI;
using Drasario.Racing.Camera;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using UnityEngine;
using Logger = Drasario.Common.Logger;

namespace Drasario.GCU3.Race.UI
{
    public class RearViewSwitcherUI : MonoBehaviour, IRacerViewComponent
    {
        [SerializeField]
        private DrasarioButton _rearViewButton;

        private RacingCamera _racingCamera = null;
        private bool _rearViewButtonPressed = false;

        private GCU3RaceHudMenu _hudMenu;

        /// <summary>
        /// The HUD is fetched again here instead of using the cached _hudMenu.
        /// </summary>
        private void OnPreventerChanged()
        {
            _rearViewButton.gameObject.SetActive(GCU3RaceHudMenu.TryRetrieveHeroHud().CameraOptionsPreventer.IsEmpty());
        }


        void IRacerViewComponent.Initialize(RacerView racerView)
        {
            // Without a button, the whole GameObject is deactivated and this component destroyed,
            // so Update never polls a null button.
            if (_rearViewButton == null)
            {
                Logger.LogWarning(GetType().Name, "Missing reference, Disable rear view button!");
                gameObject.SetActive(false);
                Destroy(this);
                return;
            }
            _racingCamera = racerView.Racer.VehicleActor.GetComponentInChildren<RacingCamera>();
        }

        private void Start()
        {
            _hudMenu = GCU3RaceHudMenu.TryRetrieveHeroHud();
            _hudMenu.CameraOptionsPreventer.ChangedEvent += OnPreventerChanged;
        }

        private void OnDestroy()
        {
            _rearViewButton = null;
            _racingCamera = null;
            if (_hudMenu != null)
            {
                if (_hudMenu.CameraOptionsPreventer != null)
                {
                    _hudMenu.CameraOptionsPreventer.ChangedEvent -= OnPreventerChanged;
                }

                _hudMenu = null;
            }
        }

        private void Update()
        {
            // _rearViewButtonPressed holds the previous frame's state, so a press triggers the
            // hotspot once and its release cancels it once, however long the button is held.
            if (!_rearViewButtonPressed && _rearViewButton.IsButtonPressed)
            {
                _rearViewButtonPressed = true;
                OnDisplayRearViewButtonPressed();
            }
            else if (_rearViewButtonPressed && !_rearViewButton.IsButtonPressed)
            {
                OnDisplayRearViewButtonReleased();
                _rearViewButtonPressed = false;
            }
        }

        private void OnDisplayRearViewButtonPressed()
        {
            if (_racingCamera == null)
            {
                Logger.LogError(GetType().Name, "No Camera reference, unable to switch");
                return;
            }
            _racingCamera.DisplayRearViewHotspot();
        }

        private void OnDisplayRearViewButtonReleased()
        {
            if (_racingCamera == null)
            {
                Logger.LogError(GetType().Name, "no Camera reference, unable to switch");
                return;
            }
            _racingCamera.CancelCurrentHotSpot(true);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // On regaining focus with the button still reported as held, the hotspot is cancelled.
            // _rearViewButtonPressed stays true, so Update does not fire a second release.
            if (hasFocus && _rearViewButton.IsButtonPressed)
            {
                OnDisplayRearViewButtonReleased();
            }
        }
    }
}
