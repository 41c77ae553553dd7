/*
 * Menu shown for a single car dealer station. Initialize binds it to the station and passes the
 * station's current actor to the part-opener and interior-view components. Show and Hide toggle
 * the station's vista mode. The request methods forward gamepad move and zoom to the station's
 * close-up camera. Initialize must run before the request methods, which use the station without a
 * null check.
 */
using Drasario.Core.Audio.FMOD;
using Drasario.CoreUI;
using Drasario.GCU3.GameModes.CarDealer;
using UnityEngine;
using UnityEngine.EventSystems;
using Drasario.Core.Game;
using Drasario.Core.UI;

namespace Drasario.GCU3.UI.CarDealer
{
    public sealed class CarDealerStationInteractionMenu : IEdgeBarsMenu<CarDealerStationInteractionMenuContext>
    {
        #region Members
        [SerializeField] private PartOpenerUIComponent _partOpenerUIComponent = null;
        [SerializeField] private VehicleInteriorViewAccessorUIComponent _vehicleInteriorViewAccessorUIComponent = null;

        private CarDealerStation _currentStation = null;
        #endregion Members

        #region Properties
        public PartOpenerUIComponent PartOpenerUIComponent => _partOpenerUIComponent;

        public VehicleInteriorViewAccessorUIComponent VehicleInteriorViewAccessorUIComponent => _vehicleInteriorViewAccessorUIComponent;

        public CarDealerStation CurrentStation => _currentStation;
        #endregion Properties

        #region Methods
        protected override void OnDestroy()
        {
            _currentStation = null;
            base.OnDestroy();
        }

        public override void Show()
        {
            base.Show();
            // Vista mode turns on after the base show and off before the base hide, and is skipped
            // while no station is bound.
            _currentStation?.SetVistaMode(true);
        }

        public override void Hide()
        {
            _currentStation?.SetVistaMode(false);
            base.Hide();
        }

        public void Initialize(CarDealerStation carDealerStation)
        {
            _currentStation = carDealerStation;
            _partOpenerUIComponent.Initialize(_currentStation.CurrentActor);
            _vehicleInteriorViewAccessorUIComponent.Initialize(_currentStation.CurrentActor);
        }

        public void RequestCameraMove(AxisEventData eventData)
        {
            // Manual camera input first cancels any focus on a part, so the close-up camera can
            // then move freely.
            _currentStation.CancelCameraPartFocus();
            _currentStation.CameraCloseUp.OnGamepadRequestMove(eventData);
        }

        public void RequestCameraZoom(AxisEventData eventData)
        {
            _currentStation.CancelCameraPartFocus();
            _currentStation.CameraCloseUp.OnGamepadRequestZoom(eventData);
        }
        #endregion Methods
    }
}
