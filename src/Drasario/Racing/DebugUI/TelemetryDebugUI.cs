/*
 * Shows one recorded car dynamics step at a time in a debug panel and lets a rewind control scrub
 * through a telemetry recording. OnEnable wires the load and export buttons and the rewind
 * control's backward, forward, step and slider callbacks; OnDisable removes the same handlers and
 * deletes the record handler. Slider and backward/forward callbacks map a 0-1 value to a step
 * index. Step callbacks move the index by a delta and report the new position back as a 0-1 ratio.
 * Both paths then execute the record handler for one delta time and refresh every panel entry from
 * its current frame dynamics step through UpdateData.
 */
using System.IO;
using Drasario.Common;
using Drasario.Common.Record;
using Drasario.Vehicle;
using Drasario.Vehicle.Record;
using Drasario.Racing.UI;
using UnityEngine;
using UnityEngine.UI;
using Logger = Drasario.Common.Logger;

namespace Drasario.Racing.DebugUI
{
    /// <summary>
    /// This class allows to display UI informations about the current telemetry state
    /// </summary>
    public class TelemetryDebugUI : MonoBehaviour
    {
        /// <summary>
        /// Click listeners for LoadTelemetry and ExportTelemetry are added in OnEnable and removed
        /// in OnDisable, each only when its button is assigned.
        /// </summary>
        [Header("Params")]
        [SerializeField]
        private Button _buttonLoadTelemetry;

        [SerializeField]
        private Button _buttonExportTelemetry;

        /// <summary>
        /// Its events drive every step change; in OnEnable it is shown only when _isTelemetryLoaded
        /// is true.
        /// </summary>
        [Header("UIRewind")]
        [SerializeField]
        private UIRewind _uiRewind;

        /// <summary>
        /// Each entry displays one field of the current dynamics step. UpdateData writes all of
        /// them without null checks, so every entry must be assigned before any rewind event fires.
        /// </summary>
        [Header("Debug Panel")]
        [SerializeField]
        private DynamicsDebugUIValues _elapsedTime;
        
        [SerializeField]
        private DynamicsDebugUIValues _longitudinalSpeed;
        
        [SerializeField]
        private DynamicsDebugUIValues _lateralSpeed;
        
        [SerializeField]
        private DynamicsDebugUIValues _verticalSpeed;
        
        [SerializeField]
        private DynamicsDebugUIValues _pitchAngularSpeed;
        
        [SerializeField]
        private DynamicsDebugUIValues _yawAngularSpeed;
        
        [SerializeField]
        private DynamicsDebugUIValues _rollAngularSpeed;
        
        [SerializeField]
        private DynamicsDebugUIValues _throttlePosition;

        [SerializeField]
        private DynamicsDebugUIValues _rpm;
        
        [SerializeField]
        private DynamicsDebugUIValues _torque;
        
        [SerializeField]
        private DynamicsDebugUIValues _clutchState;
        
        [SerializeField]
        private DynamicsDebugUIValues _clutchPosition;
        
        [SerializeField]
        private DynamicsDebugUIValues _gearboxId;
        
        [SerializeField]
        private DynamicsDebugUIValues _throttleInput;
        
        [SerializeField]
        private DynamicsDebugUIValues _clutchInput;
        
        [SerializeField]
        private DynamicsDebugUIValues _brakeInput;
        
        [SerializeField]
        private DynamicsDebugUIValues _handbrakeInput;
        
        [SerializeField]
        private DynamicsDebugUIValues _steeringInput;
        
        [SerializeField]
        private DynamicsDebugUIValues _dragImpulse;
        
        [SerializeField]
        private DynamicsDebugUIValues _sideForceImpulse;
        
        [SerializeField]
        private DynamicsDebugUIValues _extraAeroDampingScale;
        
        [SerializeField]
        private DynamicsDebugUIValues _extraAeroLoadScale;
        
        [SerializeField]
        private DynamicsDebugUIValues _aeroDamping;
        
        [SerializeField]
        private DynamicsDebugUIValues _aeroLateralDamping;
        
        [SerializeField]
        private DynamicsDebugUIValues _aeroLoadKg;

        [SerializeField]
        private DynamicsDebugUIValues _aeroGroundLoad;

        /// <summary>
        /// Holds the recorded steps and owns the current step index. The rewind callbacks
        /// dereference it without a check, so it must be set before they run; OnDisable deletes it
        /// and sets it back to null.
        /// </summary>
        private TelemetryRecordHandler<StepCircularList<CarDebugFrameDynamicsStep>> _recordHandler = null;
        /// <summary>
        /// Read in OnEnable to decide whether the rewind control and the export button are visible.
        /// </summary>
        private bool _isTelemetryLoaded = false;

        protected void OnEnable()
        {
            // On button load/Export telemetry events
            if (_buttonLoadTelemetry != null)
            {
                _buttonLoadTelemetry.onClick.AddListener(LoadTelemetry);
            }

            if (_buttonExportTelemetry != null)
            {
                _buttonExportTelemetry.onClick.AddListener(ExportTelemetry);
            }

            // Register on-rewind-button events (has to be done after delegates are triggered)
            if (_uiRewind != null)
            {
                // Backward and forward actions reuse the slider handler, so they deliver a 0-1
                // position. The step handlers receive an int delta and return the resulting
                // position as a ratio.
                _uiRewind.BackwardActionHandler += OnSliderValueChanged;
                _uiRewind.ForwardActionHandler += OnSliderValueChanged;
                _uiRewind.ForwardStepActionHandler += UpdateRecorderByDeltaStep;
                _uiRewind.BackwardStepActionHandler += UpdateRecorderByDeltaStep;
                _uiRewind.OnSliderValueChangedHandler += OnSliderValueChanged;

                _uiRewind.gameObject.SetActive(_isTelemetryLoaded);
                _buttonExportTelemetry.gameObject.SetActive(_isTelemetryLoaded);
            }
        }

        protected void OnDisable()
        {
            // On button load/Export telemetry events
            if (_buttonLoadTelemetry != null)
            {
                _buttonLoadTelemetry.onClick.RemoveListener(LoadTelemetry);
            }

            if (_buttonExportTelemetry != null)
            {
                _buttonExportTelemetry.onClick.RemoveListener(ExportTelemetry);
            }

            // Unregister all on-rewind-button events
            if (_uiRewind != null)
            {
                // These removals mirror the additions in OnEnable, so a disable/enable cycle never
                // leaves a handler registered twice.
                _uiRewind.BackwardActionHandler -= OnSliderValueChanged;
                _uiRewind.ForwardActionHandler -= OnSliderValueChanged;
                _uiRewind.ForwardStepActionHandler -= UpdateRecorderByDeltaStep;
                _uiRewind.BackwardStepActionHandler -= UpdateRecorderByDeltaStep;
                _uiRewind.OnSliderValueChangedHandler -= OnSliderValueChanged;
            }

            // Delete recordHandler
            if (_recordHandler != null)
            {
                // After this a re-enable starts with no handler, and one must be created again
                // before any rewind event arrives.
                _recordHandler.Delete();
                _recordHandler = null;
            }
        }

        protected void Update()
        {
        }

        /// <summary>
        /// Get Path where are recorded the user's telemetries (save only if debug flag activated)
        /// </summary>
        public static string ComputeTelemetriesDirectoryPath()
        {
            // The trailing slash lets callers append a file name directly, as in
            // ComputeTelemetriesDirectoryPath() + name.
            return Application.persistentDataPath + "/Telemetries/";
        }

        private void LoadTelemetry()
        {
        }

        /// <summary>
        /// Telemetry export is not available, an error is logged
        /// </summary>
        private void ExportTelemetry()
        {
            Logger.LogError(GetType().Name, "Telemetry exportation not implemented");
        }

        /// <summary>
        /// On slider value changed - Change the current time of the recorder
        ///                          Then update UI with telemetry value
        /// </summary>
        /// <param name="sliderValue"></param>
        private void OnSliderValueChanged(float sliderValue)
        {
            // Maps the 0-1 slider onto the step range: with 101 steps, 0.5 gives (100 * 0.5) = 50
            // and 1 gives 100, the last step. The int cast truncates, so 0.999 gives 99.
            int newStep = (int)((_recordHandler.StepsCount - 1) * sliderValue);

            _recordHandler.CurrentStepIndex = newStep;
            // UpdateData reads CurrentFrameDynamicsStep right after this call, so the handler runs
            // for one delta time once the index is set.
            _recordHandler.Execute(_recordHandler.DeltaTime);

            UpdateData();
        }

        /// <summary>
        /// Change current step in  reccord handler based on by current step
        /// </summary>
        /// <param name="deltaStep"></param>
        /// <returns>the resulting step pos as a percentage</returns>
        private float UpdateRecorderByDeltaStep(int deltaStep)
        {
            // The sign of deltaStep picks the direction. Any clamping or wrapping of the index is
            // left to the record handler.
            _recordHandler.UpdateCurrentStepIndex(deltaStep);
            _recordHandler.Execute(_recordHandler.DeltaTime);

            UpdateData();

            // Inverse of the slider mapping: step 50 of 101 gives 50 / 100 = 0.5. Mathf.Min caps
            // the result at 1 but does not raise values below 0.
            var percentage = Mathf.Min(1f, (float)_recordHandler.CurrentStepIndex / (_recordHandler.StepsCount - 1));

            return percentage;
        }

        /// <summary>
        /// Update telemetry UI with loaded telemetry values
        /// </summary>
        private void UpdateData()
        {
            // Read once and reused for every entry below.
            var dynamicsStep = _recordHandler.CurrentFrameDynamicsStep;

            // Update telemetry data debug UI
            _elapsedTime.SetValue(dynamicsStep.Motion.ElapsedTime);
            _longitudinalSpeed.SetValue(dynamicsStep.Motion.CarMotion.Motion.LongitudinalVelocity);
            _lateralSpeed.SetValue(dynamicsStep.Motion.CarMotion.Motion.LateralVelocity);
            _verticalSpeed.SetValue(dynamicsStep.Motion.CarMotion.Motion.VerticalVelocity);
            _pitchAngularSpeed.SetValue(dynamicsStep.Motion.CarMotion.Motion.LiteMotion.PitchVelocity);
            _yawAngularSpeed.SetValue(dynamicsStep.Motion.CarMotion.Motion.LiteMotion.YawVelocity);
            _rollAngularSpeed.SetValue(dynamicsStep.Motion.CarMotion.Motion.LiteMotion.RollVelocity);
            _throttlePosition.SetValue(dynamicsStep.Motion.EngineMotion.Position);
            _rpm.SetValue(dynamicsStep.Motion.EngineMotion.Rpm);
            _torque.SetValue(dynamicsStep.Motion.EngineMotion.Torque);
            // Clutch state and gearbox ratio id are shown as text via ToString; the other entries
            // are numeric.
            _clutchState.SetValue(dynamicsStep.Motion.ClutchMotion.State.ToString());
            _clutchPosition.SetValue(dynamicsStep.Motion.ClutchMotion.Position);
            _gearboxId.SetValue(dynamicsStep.Motion.CarMotion.Motion.GearBoxRatioId.ToString());
            _throttleInput.SetValue(dynamicsStep.Motion.CarMotion.Motion.InputControllerMotion.EngineControlPedalPosition);
            _clutchInput.SetValue(dynamicsStep.Motion.CarMotion.Motion.InputControllerMotion.ClutchControlPedalPosition);
            _brakeInput.SetValue(dynamicsStep.Motion.CarMotion.Motion.InputControllerMotion.BrakingControlPedalPosition);
            _handbrakeInput.SetValue(dynamicsStep.Motion.CarMotion.Motion.InputControllerMotion.BrakingControlHandbrakePosition);
            _steeringInput.SetValue(dynamicsStep.Motion.CarMotion.Motion.InputControllerMotion.SteeringControlPosition);
            // Only the local z component of the drag impulse (Unity's forward axis) and the local
            // x component of the side force impulse (lateral axis) are displayed.
            _dragImpulse.SetValue(dynamicsStep.Motion.AeroMotion.LocalDragImpulse.z);
            _sideForceImpulse.SetValue(dynamicsStep.Motion.AeroMotion.LocalSideForceImpulse.x);
            _extraAeroDampingScale.SetValue(dynamicsStep.Motion.AeroMotion.ExtraAeroDampingScale);
            _extraAeroLoadScale.SetValue(dynamicsStep.Motion.AeroMotion.ExtraAeroLoadScale);
            _aeroDamping.SetValue(dynamicsStep.Motion.AeroMotion.AeroDampingInKg);
            _aeroLateralDamping.SetValue(dynamicsStep.Motion.AeroMotion.AeroLateralDampingInKg);
            _aeroLoadKg.SetValue(dynamicsStep.Motion.AeroMotion.AeroLoadInKg);
            _aeroGroundLoad.SetValue(dynamicsStep.Motion.AeroMotion.AeroGroundLoadInKg);
        }
    }
}
