/*
 * Loads the racing wheel settings from the options save module into steering, braking and throttle
 * sliders and toggles, then writes the edited values back and saves them when the panel is
 * disabled. Initialize sets both _optionsSaveModule and _racingWheelSettings, and OnDisable uses
 * and then clears them, so Initialize must have run before the panel is disabled. Each setting
 * goes into its widget through a ComputeNormalizedValueForSlider or Initialize call and comes back
 * out through ComputeNormalizedValue or CurrentValue.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Class derivated from IOptionPanel to define the Wheel territory of the submenu
    /// </summary>
    public sealed class OptionPanelWheel : IOptionPanel
    {
        // UI References
        #region UI References
        //Steering part
        [Header("Steering")]

        [SerializeField]
        private GCU3SliderValue _sliderSteeringDeadZone = default;

        [SerializeField]
        private GCU3SliderValue _sliderMaxWheelAngleInDeg = default;

        [SerializeField]
        private ToggleOptionSelector _toggleSteeringCentering = default;

        //Braking part
        [Header("Braking")]

        [SerializeField]
        private GCU3SliderValue _sliderBrakingDeadZone = default;

        [SerializeField]
        private GCU3SliderValue _sliderBrakingMaxValue = default;

        [SerializeField]
        private ToggleOptionSelector _toggleSmartBrakingInvert = default;

        //Throttle part
        [Header("Throttle")]

        [SerializeField]
        private GCU3SliderValue _sliderThrottleDeadZone = default;

        [SerializeField]
        private GCU3SliderValue _sliderThrottleMaxValue = default;

        [SerializeField]
        private ToggleOptionSelector _toggleSmartThrottleInvert = default;
        #endregion UI References

        #region Private members
        /// <summary>
        /// Settings object reached through the options save module; it is null before Initialize
        /// and after OnDisable has finished saving.
        /// </summary>
        private Game.Save.RacingWheelSettingsSaveData _racingWheelSettings = default;

        #endregion Private members

        // Resource release section ================================================================

        #region Resource release section
        /// <summary>
        /// Method called when the object holding this script is disabled + Release reference to the save data module
        /// </summary>
        private async void OnDisable()
        {
            // Set takes its arguments by position in steering, braking, throttle order, each as
            // dead zone, max value and toggle, so reordering these lines would store values in the
            // wrong settings.
            _racingWheelSettings.Set(
                _sliderSteeringDeadZone.ComputeNormalizedValue(),
                _sliderMaxWheelAngleInDeg.ComputeNormalizedValue(),
                _toggleSteeringCentering.CurrentValue,
                _sliderBrakingDeadZone.ComputeNormalizedValue(),
                _sliderBrakingMaxValue.ComputeNormalizedValue(),
                _toggleSmartBrakingInvert.CurrentValue,
                _sliderThrottleDeadZone.ComputeNormalizedValue(),
                _sliderThrottleMaxValue.ComputeNormalizedValue(),
                _toggleSmartThrottleInvert.CurrentValue);

            // Because OnDisable is async void, the lines below run only after TrySave completes,
            // and the panel does not wait for them.
            await _optionsSaveModule.TrySave();

            // Both references are dropped only after the save, because TrySave still needs the
            // module.
            _optionsSaveModule = null;
            _racingWheelSettings = null;
        }
        #endregion Resource release section

        /// <summary>
        /// Initialize Method called from the IOptionPanel class
        /// </summary>
        protected override void Initialize()
        {
            // The module comes from the singleton save strategy, so every panel instance reads and
            // saves the same options data.
            _optionsSaveModule = TrueSingleton<Save.GCU3SaveStrategy>.Instance.GetModule<Game.Save.GCU3OptionsSaveModule>();

            // OnDisable later writes the edited values into this same object through Set.
            _racingWheelSettings = _optionsSaveModule.OptionsSaveData.ControlSaveData.RacingWheelSettings;

            //Steering part
            _sliderSteeringDeadZone.ComputeNormalizedValueForSlider(_racingWheelSettings.SteeringDeadZone);
            _sliderMaxWheelAngleInDeg.ComputeNormalizedValueForSlider(_racingWheelSettings.MaxWheelAngleInDeg);
            // Toggles take the stored boolean directly, while the sliders convert their stored
            // value through ComputeNormalizedValueForSlider.
            _toggleSteeringCentering.Initialize(_racingWheelSettings.SteeringCentering);

            //Braking part
            _sliderBrakingDeadZone.ComputeNormalizedValueForSlider(_racingWheelSettings.BrakingDeadZone);
            _sliderBrakingMaxValue.ComputeNormalizedValueForSlider(_racingWheelSettings.BrakingMaxValue);
            _toggleSmartBrakingInvert.Initialize(_racingWheelSettings.BrakingSmartInvert);

            //Throttle part
            _sliderThrottleDeadZone.ComputeNormalizedValueForSlider(_racingWheelSettings.ThrottleDeadZone);
            _sliderThrottleMaxValue.ComputeNormalizedValueForSlider(_racingWheelSettings.ThrottleMaxValue);
            // This last toggle read completes the nine values that OnDisable passes back to Set.
            _toggleSmartThrottleInvert.Initialize(_racingWheelSettings.ThrottleSmartInvert);
        }
    }
}
