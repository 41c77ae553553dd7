/*
 * Drives the race HUD's change-camera button. A press cycles the camera on the racer view supplied
 * through IRacerViewComponent.Initialize. The button is hidden while the hero HUD's camera-options
 * preventer is not empty. Start subscribes to the preventer's change event and OnDestroy removes
 * that subscription.
 */
using Drasario.CoreUI;
using UnityEngine;

namespace Drasario.GCU3.Race.UI
{
    public sealed class RaceCameraSwitcherUI : MonoBehaviour, Drasario.Racing.Race.UI.IRacerViewComponent
    {
        [SerializeField]
        private DrasarioButton _changeCameraButton = null;

        private GCU3RaceHudMenu _hudMenu = null;
        
        private Drasario.Racing.Racer.RacerView _racerView = null;

        /// <summary>
        /// The last seen pressed state, used so that one press acts once instead of on every frame
        /// the button is held.
        /// </summary>
        private bool _changeCameraButtonPressed = false;

        #region Events methods
            public void OnChangeCameraButtonPressed()
            {
                if (_racerView == null)
                {
                    Common.IDrasarioLogger.LogError<GCU3Tags.RaceModes>(GetType().Name, "There is no RacerView");
                    return;
                }

                _racerView.ChangeCamera();
            }
            
            private void OnPreventerChanged()
            {
                // The button is visible only while the preventer is empty; this reads the hero HUD
                // again rather than using _hudMenu.
                _changeCameraButton.gameObject.SetActive(GCU3RaceHudMenu.TryRetrieveHeroHud().CameraOptionsPreventer.IsEmpty());
            }
        #endregion
        
        #region IRacerUIComponent Methods
            /// <summary>
            /// An explicit interface implementation, so it can only be called through
            /// IRacerViewComponent.
            /// </summary>
            void Drasario.Racing.Race.UI.IRacerViewComponent.Initialize(Drasario.Racing.Racer.RacerView racerView)
            {
                _racerView = racerView;
            }
        #endregion
        
        #region Update Methods
            private void Start()
            {
                _hudMenu = GCU3RaceHudMenu.TryRetrieveHeroHud();
                _hudMenu.CameraOptionsPreventer.ChangedEvent += OnPreventerChanged;
            }

            private void Update()
            {
                // Edge detection: a press fires once, and the button re-arms only after it is
                // released.
                if (!_changeCameraButtonPressed && _changeCameraButton.IsButtonPressed)
                {
                    _changeCameraButtonPressed = true;
                    OnChangeCameraButtonPressed();
                }
                else if (_changeCameraButtonPressed && !_changeCameraButton.IsButtonPressed)
                {
                    _changeCameraButtonPressed = false;
                }
            }
        #endregion

        private void OnDestroy()
        {
            _racerView = null;
            if (_hudMenu != null)
            {
                if (_hudMenu.CameraOptionsPreventer != null)
                {
                    _hudMenu.CameraOptionsPreventer.ChangedEvent -= OnPreventerChanged;
                }
                
                _hudMenu = null;
            }
        }
    }
}
