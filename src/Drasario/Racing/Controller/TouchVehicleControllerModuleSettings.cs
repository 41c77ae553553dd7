/*
 * Inspector-edited settings for touch driving that group accelerometer, on-screen arrow, virtual
 * wheel and pedal parameters behind read-only properties. CreateModule builds a
 * TouchVehicleControllerModule and hands it this object. The class derives from
 * IControllerModuleSettings directly and declares its own steering sensitivity slider.
 * ComputeSensitivityScreenRatio blends two sensitivity ratios according to the device's physical
 * screen size.
 */
using UnityEngine;
using Drasario.Common.Tools;
using Drasario.Core.Platforms;
using Drasario.Game.Actor.Controller;


namespace Drasario.Racing.Controller
{
    public sealed class TouchVehicleControllerModuleSettings : IControllerModuleSettings
    {
        [Header("Accelerometer")]
        [Space(10)]
        [SerializeField] TouchVehicleControllerModule.SteeringControlType _defaultSteeringControlType;
        /// <summary>
        /// Both DeviceRollSensitivity properties read through this reference, so it must be
        /// assigned before they are used.
        /// </summary>
        [SerializeField] SensitivitySetup _deviceRollSensitivitySetup;

        /// <summary>
        /// Screen sizes in cm that bound the blend in ComputeSensitivityScreenRatio; the two ratios
        /// below are its endpoints.
        /// </summary>
        [SerializeField] float _smallScreenSize = 4;
        [SerializeField] float _wideScreenSize = 6;
        [SerializeField] float _sensitivityRatioForSmallScreen = 1;
        [SerializeField] float _sensitivityRatioForWideScreen = 1;
        /// <summary>
        /// Range limits only the inspector slider to 0..1; the value is exposed as
        /// DefaultSteeringSensitivityValue.
        /// </summary>
        [SerializeField][Range(0, 1)] float _steeringSensitivityValue = 1;


        [Header("Touch Arrow")]
        [Space(10)]
        [SerializeField][AnimationCurveBuilder] AnimationCurve _arrowsResponseCurve = new AnimationCurve();
        [SerializeField] IControllerSteeringSetup _arrowsSteeringSetup;

        [SerializeField] float _steeringZoneSize = 0.2f; // 0 -> 1

        [SerializeField] float _deadZonePercentage = 0;

        [Header("Virtual Wheel")]
        [Space(10)]
        [SerializeField][AnimationCurveBuilder] AnimationCurve _virtualWheelSensitivityCurve = new AnimationCurve();
        [SerializeField] IControllerSteeringSetup _virtualWheelSteeringSetup;
        [SerializeField][AnimationCurveBuilder] AnimationCurve _virtualWheelSensitivityFactorFromSpeedCurve = new AnimationCurve();
        [Header("Virtual Wheel Sensitivity (screen cm)")]
        [SerializeField][Tooltip("This is for the manual pedals in virtual steering mode. It is the separation in % of screen height between touches before we switch to the other pedal.")]
        float _manualPedalSeparationPercent = 10;

        [Header("Pedals")]
        [Space(10)]
        [SerializeField][AnimationCurveBuilder] AnimationCurve _hapticBrakeCurve = new AnimationCurve();
        [SerializeField][AnimationCurveBuilder] AnimationCurve _hapticGasPedalCurve = new AnimationCurve();
        [SerializeField] bool _enableHandbrake = true;
        [SerializeField] float _handbrakeDistanceThreshold = 0.1f;
        [SerializeField] float _handbrakeSpeedThreshold = 1;


        // implementation
        public TouchVehicleControllerModule.SteeringControlType DefaultSteeringControlType
        {
            get { return _defaultSteeringControlType; }
        }

        public AnimationCurve DeviceRollSensitivityCurveMin
        {
            get { return _deviceRollSensitivitySetup.SensitivityCurveMin; }
        }

        public AnimationCurve DeviceRollSensitivityCurveMax
        {
            get { return _deviceRollSensitivitySetup.SensitivityCurveMax; }
        }

        public AnimationCurve ArrowsResponseCurve
        {
            get { return _arrowsResponseCurve; }
        }

        public IControllerSteeringSetup ArrowsSteeringSetup
        {
            get { return _arrowsSteeringSetup; }
        }

        public AnimationCurve HapticBrakeCurve
        {
            get { return _hapticBrakeCurve; }
        }

        public AnimationCurve HapticGasPedalCurve
        {
            get { return _hapticGasPedalCurve; }
        }

        public float SmallScreenSize
        {
            get { return _smallScreenSize; }
        }

        public float WideScreenSize
        {
            get { return _wideScreenSize; }
        }

        public float SensitivityRatioForSmallScreen
        {
            get { return _sensitivityRatioForSmallScreen; }
        }

        public float SensitivityRatioForWideScreen
        {
            get { return _sensitivityRatioForWideScreen; }
        }

        public float SteeringZoneSize
        {
            get { return _steeringZoneSize; }
        }

        /// <summary>
        /// Reads this class's own slider field, not the one declared in
        /// VehicleControllerModuleSettings.
        /// </summary>
        public float DefaultSteeringSensitivityValue
        {
            get { return _steeringSensitivityValue; }
        }

        public bool IsHandbrakeEnabled
        {
            get { return _enableHandbrake; }
        }

        public float HandbrakeDistanceThreshold
        {
            get { return _handbrakeDistanceThreshold; }
        }

        public float HandbrakeSpeedThreshold
        {
            get { return _handbrakeSpeedThreshold; }
        }

        public IControllerSteeringSetup VirtualWheelSteeringSetup
        {
            get { return _virtualWheelSteeringSetup;  }
        }

        public AnimationCurve VirtualWheelSensitivityCurve
        {
            get { return _virtualWheelSensitivityCurve; }
        }

        public AnimationCurve VirtualWheelSensitivityFactorFromSpeedCurve
        {
            get { return _virtualWheelSensitivityFactorFromSpeedCurve; }
        }

        public float ManualPedalSeparationPercent
        {
            get { return _manualPedalSeparationPercent; }
        }

        public float DeadZonePercentage
        {
            get { return _deadZonePercentage; }
        }

        /// <summary>
        /// The module gets this settings object itself rather than copied values.
        /// </summary>
        public override IControllerModule CreateModule(GameController parentGameController)
        {
            return new TouchVehicleControllerModule(parentGameController, this);
        }

        /// <summary>
        /// InverseLerp maps the screen size to a clamped 0..1 between SmallScreenSize and
        /// WideScreenSize, and Lerp blends the two ratios. With sizes 4 and 6 and ratios 0.8 and
        /// 1.2, a 5 cm screen gives t 0.5 and a result of 1.0, while a 3 cm screen gives 0.8. With
        /// the default ratios of 1 the result is 1 for any screen, and equal sizes give t 0, which
        /// selects the small-screen ratio.
        /// </summary>
        public float ComputeSensitivityScreenRatio()
        {
            float screenSizeInCm = DeviceHelper.ComputeScreenPhysicalSize();
            return Mathf.Lerp(SensitivityRatioForSmallScreen, SensitivityRatioForWideScreen, Mathf.InverseLerp(SmallScreenSize, WideScreenSize, screenSizeInCm));
        }
    }
}
