/*
 * Racer-view RPM gauge. Initialize reads the vehicle's sensors once, spawns ticks and RPM numbers
 * along an arc, sizes the white and red zone fills from the red-line RPM and builds the
 * RPM-to-angle mapper. LateUpdate then turns the needle, rewrites the gear and speed text only
 * when their rounded values change, and recolors opted-in elements red at or above the red line.
 * OnDestroy unsubscribes from the camera, destroys spawned ticks and disposes the sensors. Without
 * a sensors module the sensors stay null and LateUpdate does nothing.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.UI;
using Drasario.GCU3.Sensors;
using Drasario.Racing.CinemachineCamera;
using Drasario.Racing.Race.UI;
using Drasario.Racing.Racer;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public sealed class SpeedometerUI : MonoBehaviour, IRacerViewComponent
    {
        /// <summary>
        /// Rounded gear sensor values equal to these are shown as R and N instead of digits.
        /// </summary>
        private const int REVERSE_GEAR_ID = -1;
        private const int NEUTRAL_GEAR_ID = 0;

        [Header("Sensor Assets")] [SerializeField]
        private ScriptableSensorAsset _rpmSensorAsset;

        [SerializeField] private ScriptableSensorAsset _maxRpmSensorAsset;
        [SerializeField] private ScriptableSensorAsset _redLineSensorAsset;
        [SerializeField] private ScriptableSensorAsset _gearSensorAsset;
        [SerializeField] private ScriptableSensorAsset _speedSensorAsset;

        [Header("Needle")] [SerializeField] private Image _needleImage;

        [Header("Increments")] [SerializeField]
        private Transform _incrementRoot;

        [SerializeField] private GameObject _incrementPrefab;
        [SerializeField] private GameObject _subIncrementPrefab;

        /// <summary>
        /// These are the arc ends in degrees about Z. With the defaults, tick 0 (0 RPM) is drawn at
        /// 150 and the last tick at -90.
        /// </summary>
        [Header("Display Range")] [SerializeField]
        private float _incrementMinAngle = 150f;

        [SerializeField] private float _incrementMaxAngle = -90f;
        /// <summary>
        /// This is the RPM per major tick, so major tick i stands for i times this value.
        /// </summary>
        [SerializeField] private int _incrementRange = 1000;
        /// <summary>
        /// These major ticks are added after floor(maxRpm / _incrementRange) + 1.
        /// </summary>
        [SerializeField] private int _extraIncrementCount = 1;
        /// <summary>
        /// This many minor ticks are drawn between each pair of neighbouring major ticks.
        /// </summary>
        [SerializeField] private int _subIncrementCount = 3;
        [SerializeField] private Color _defaultRPMGaugeColor = Color.white;
        [SerializeField] private Color _redZoneRPMGaugeColor = Color.red;

        [Header("Numbers")] [SerializeField] private RPMNumberContainerUI _rpmNumberPrefab;
        [SerializeField] private bool _rotateRPMNumbers = default;
        [SerializeField] private Transform _numberRoot;

        [Header("Gear")] [SerializeField] private TextMeshProUGUI _gearNumberText;

        [Header("Velocity")] [SerializeField] private TextMeshProUGUI _speedText;

        [Header("Red Line")] [SerializeField] private Image _whiteLineImage;
        [SerializeField] private Image _redLineImage;

        /// <summary>
        /// Each flag opts one element into per-frame recoloring between the default and red-zone
        /// colors.
        /// </summary>
        [Header("Red Zone Options")] [SerializeField]
        private bool _colorNeedle;

        [SerializeField] private bool _colorWhiteZone;
        [SerializeField] private bool _colorIncrements;
        [SerializeField] private bool _colorIncrementsNumbers;
        [SerializeField] private bool _colorGearNumber;

        /// <summary>
        /// When set, the whole object is deactivated while the camera sits on an interior hotspot.
        /// </summary>
        [Header("Other Options")] [SerializeField]
        private bool _hideOnInteriorHotspot = true;

        private CinemachineRacingCamera _cinemachineCamera;
        private ISensor _rpmSensor;
        private ISensor _maxRpmSensor;
        private ISensor _redLineSensor;
        private ISensor _gearSensor;
        private ISensor _speedSensor;

        private float _redLineRPM;
        private RectTransform _needleTransform;
        private Core.Maths.IntervalLerper _intervalLerper;

        // Optimization caches
        private string _gearString = string.Empty;
        private string _speedString = string.Empty;
        /// <summary>
        /// Both caches start at int.MinValue so the first reading always differs and the text is
        /// written on the first frame.
        /// </summary>
        private int _currentSpeed = int.MinValue;
        private int _currentGear = int.MinValue;

        /// <summary>
        /// These lists hold only white-zone ticks and numbers, filled in Initialize when their
        /// color flags are on. Red-zone ones keep their fixed red color.
        /// </summary>
        private List<Image> _whiteZoneIncrements;
        private List<RPMNumberContainerUI> _whiteZoneIncrementsTextContainers;

        private void OnDestroy()
        {
            if (_cinemachineCamera != null)
            {
                _cinemachineCamera.CameraHotspotChanged -= OnCameraHotspotChanged;
                _cinemachineCamera = null;
            }

            if (_incrementRoot != null && _incrementRoot.childCount > 0)
            {
                // This destroys every major and minor tick spawned under _incrementRoot.
                for (int i = _incrementRoot.childCount - 1; i >= 0; i--)
                {
                    Destroy(_incrementRoot.GetChild(i).gameObject);
                }
            }

            if (_rpmSensor != null)
            {
                _rpmSensor.Dispose();
                _rpmSensor = null;
            }

            if (_maxRpmSensor != null)
            {
                _maxRpmSensor.Dispose();
                _maxRpmSensor = null;
            }

            if (_redLineSensor != null)
            {
                _redLineSensor.Dispose();
                _redLineSensor = null;
            }

            if (_gearSensor != null)
            {
                _gearSensor.Dispose();
                _gearSensor = null;
            }

            if (_speedSensor != null)
            {
                _speedSensor.Dispose();
                _speedSensor = null;
            }

            if (_whiteZoneIncrements != null)
            {
                _whiteZoneIncrements.Clear();
                _whiteZoneIncrements = null;
            }

            if (_whiteZoneIncrementsTextContainers != null)
            {
                _whiteZoneIncrementsTextContainers.Clear();
                _whiteZoneIncrementsTextContainers = null;
            }
        }

        public void Initialize(RacerView racerView) => Initialize(racerView.RacingCamera, racerView.Racer.VehicleActor);
        public void Initialize(Drasario.Racing.Camera.IRacingCamera racingCamera, Drasario.Racing.Actor.VehicleActor.IVehicleActor vehicleActor)
        {
            // Hotspot tracking is subscribed before the sensor check, so it stays active even when
            // the early return below is taken.
            if (racingCamera is CinemachineRacingCamera cinemachineRacingCamera)
            {
                _cinemachineCamera = cinemachineRacingCamera;
                _cinemachineCamera.CameraHotspotChanged += OnCameraHotspotChanged;
            }

            // With no sensors module the method returns with every sensor still null, which makes
            // LateUpdate skip every frame.
            if (!vehicleActor.TryGetFirstModule(out SensorsActorModule sensorsActorModule))
            {
                return;
            }
            
            _rpmSensor = sensorsActorModule.RetrieveSensor(_rpmSensorAsset);
            _maxRpmSensor = sensorsActorModule.RetrieveSensor(_maxRpmSensorAsset);
            _redLineSensor = sensorsActorModule.RetrieveSensor(_redLineSensorAsset);
            _gearSensor = sensorsActorModule.RetrieveSensor(_gearSensorAsset);
            _speedSensor = sensorsActorModule.RetrieveSensor(_speedSensorAsset);
            
            // These are separate string instances of two and three characters, passed by ref as
            // buffers to NoAllocStringHelper.
            _gearString = new string("00");
            _speedString = new string("000");
            _needleTransform = _needleImage.rectTransform;

            // This is the major tick count. For example, max RPM 7500, range 1000 and one extra
            // give floor(7.5) + 1 + 1 = 9 ticks covering 0 to 8000 RPM.
            int increments = Mathf.FloorToInt(_maxRpmSensor.RetrieveValue() / _incrementRange) + 1 +
                             _extraIncrementCount;

            // The sum of absolute angles equals the arc span when the two angles have opposite
            // signs. The defaults give 150 + 90 = 240 degrees, so 9 ticks sit 240 / 8 = 30 degrees
            // apart.
            float absDifMinMax = Mathf.Abs(_incrementMinAngle) + Mathf.Abs(_incrementMaxAngle);
            float intervalBetweenIncrements = absDifMinMax / (increments - 1);
            float redLineRPM = _redLineSensor.RetrieveValue();

            for (int i = 0; i < increments; i++)
            {
                // A tick is red when its RPM reaches the red line. With a red line of 6500, ticks
                // 7 and 8 (7000 and 8000 RPM) are red.
                bool inRedZone = i * _incrementRange >= redLineRPM;

                // Increments
                float eulerZ = Mathf.Max(_incrementMinAngle, _incrementMaxAngle) - i * intervalBetweenIncrements;
                float minAngleZ = Mathf.Min(_incrementMinAngle, _incrementMaxAngle);
                float maxAngleZ = Mathf.Max(_incrementMinAngle, _incrementMaxAngle);
                // Ticks step down from the larger angle (150, 120, and so on down to -90 with the
                // defaults), and the clamp keeps every tick inside the arc.
                eulerZ = Mathf.Clamp(eulerZ, minAngleZ, maxAngleZ);

                Color incrementColor = inRedZone ? _redZoneRPMGaugeColor : _defaultRPMGaugeColor;

                Vector3 incrementRotation = Vector3.forward * eulerZ;
                GameObject incrementObject = Instantiate(_incrementPrefab, _incrementRoot);
                incrementObject.transform.localRotation = Quaternion.Euler(incrementRotation);
                Image incrementImage = incrementObject.GetComponentInChildren<Image>();

                // Numbers
                RPMNumberContainerUI rpmNumberContainer = Instantiate(_rpmNumberPrefab, _numberRoot);
                // Each number receives its tick index, the tick's rotation and the color chosen
                // above.
                rpmNumberContainer.Initialize(i, incrementRotation, incrementColor, _rotateRPMNumbers);

                if (inRedZone)
                {
                    incrementImage.color = _redZoneRPMGaugeColor;
                }
                else
                {
                    if (_colorIncrements)
                    {
                        _whiteZoneIncrements ??= new List<Image>();
                        _whiteZoneIncrements.Add(incrementImage);
                    }

                    if (_colorIncrementsNumbers)
                    {
                        _whiteZoneIncrementsTextContainers ??= new List<RPMNumberContainerUI>();
                        _whiteZoneIncrementsTextContainers.Add(rpmNumberContainer);
                    }
                }

                // The last major tick ends the arc, so no minor ticks follow it.
                if (i == increments - 1)
                {
                    break;
                }

                // With 30 degrees between major ticks and three minor ticks, the spacing is 7.5,
                // placing the minor ticks 7.5, 15 and 22.5 degrees past their major tick.
                float subIntervalBetweenIncrements = intervalBetweenIncrements / (_subIncrementCount + 1);
                for (int j = 1; j <= _subIncrementCount; j++)
                {
                    float subEulerZ = eulerZ - j * subIntervalBetweenIncrements;
                    Vector3 subIncrementRotation = Vector3.forward * subEulerZ;

                    GameObject subIncrementObject = Instantiate(_subIncrementPrefab, _incrementRoot);
                    subIncrementObject.transform.localRotation = Quaternion.Euler(subIncrementRotation);

                    // Minor ticks copy the red of the major tick they follow and are never added
                    // to the recolor lists.
                    if (inRedZone)
                    {
                        Image subIncrementImage = subIncrementObject.GetComponentInChildren<Image>();
                        subIncrementImage.color = _redZoneRPMGaugeColor;
                    }
                }
            }

            // Red Line
            float rpmEnd = (increments - 1) * _incrementRange;
            // The white fill and the needle image are rotated to the min angle minus 180 degrees,
            // which is -30 with the defaults.
            _whiteLineImage.transform.rotation = Quaternion.AngleAxis(_incrementMinAngle - 180.0f, Vector3.forward);
            // The fill is the red line's share of the arc, scaled to a full turn. With rpmEnd 8000
            // and a red line of 6500, 6500 / 8000 * 240 / 360 is about 0.54.
            _whiteLineImage.fillAmount = redLineRPM / rpmEnd * absDifMinMax / 360.0f;

            _needleImage.transform.rotation = Quaternion.AngleAxis(_incrementMinAngle - 180.0f, Vector3.forward);
            // The needle image fill is zeroed here, and LateUpdate then overwrites this rotation
            // every frame through _needleTransform.
            _needleImage.fillAmount = 0f;

            _redLineImage.transform.rotation = Quaternion.AngleAxis(-_incrementMaxAngle, Vector3.forward);
            // The red fill covers the rest of the arc, starting at the negated max angle. With the
            // same numbers, (1 - 6500 / 8000) * 240 / 360 = 0.125.
            _redLineImage.fillAmount = (1.0f - (redLineRPM / rpmEnd)) * absDifMinMax / 360.0f;

            // The lerper is built over 0 to rpmEnd RPM and the min to max angle, and
            // RotateRPMNeedle uses it to turn the RPM reading into a needle angle.
            _intervalLerper = new Core.Maths.IntervalLerper(0, rpmEnd, _incrementMinAngle, _incrementMaxAngle);

            _redLineRPM = redLineRPM;
        }

        private void LateUpdate()
        {
            if (_rpmSensor == null)
            {
                return;
            }

            float rpm = _rpmSensor.RetrieveValue();

            RotateRPMNeedle(rpm);
            UpdateGearText();
            UpdateSpeedText();

            // One color per frame is applied to every opted-in element: red at or above the red
            // line, the default color below it.
            Color color = rpm >= _redLineRPM
                ? _redZoneRPMGaugeColor
                : _defaultRPMGaugeColor;

            ColorSpeedometerElements(color);
        }

        private void RotateRPMNeedle(float rpm)
        {
            float angle = _intervalLerper.ComputeIntervalLerpValue(rpm);
            _needleTransform.localRotation = Quaternion.AngleAxis(angle, Vector3.forward);
        }

        private void UpdateGearText()
        {
            if (_gearSensor != null && _gearNumberText != null)
            {
                int value = Mathf.RoundToInt(_gearSensor.RetrieveValue());

                // Reverse and neutral write a letter and a blank into the two-character buffer,
                // while other gears are formatted as a number.
                if (value == REVERSE_GEAR_ID)
                {
                    NoAllocStringHelper.ReplaceChar(ref _gearString, 0, 'R');
                    NoAllocStringHelper.ReplaceChar(ref _gearString, 1, ' ');
                }
                else if (value == NEUTRAL_GEAR_ID)
                {
                    NoAllocStringHelper.ReplaceChar(ref _gearString, 0, 'N');
                    NoAllocStringHelper.ReplaceChar(ref _gearString, 1, ' ');
                }
                else
                {
                    NoAllocStringHelper.FormatNumber(ref _gearString, value);
                }

                // The text and its mesh are rebuilt only when the rounded gear changes.
                if (_currentGear != value)
                {
                    _currentGear = value;

                    _gearNumberText.text = _gearString;
                    _gearNumberText.ForceMeshUpdate();
                }
            }
        }

        private void UpdateSpeedText()
        {
            if (_speedSensor != null && _speedText != null)
            {
                int value = Mathf.RoundToInt(_speedSensor.RetrieveValue());
                NoAllocStringHelper.FormatSpeedCounter(ref _speedString, value, 0);

                // Speed is rounded to an integer, and the text and mesh are refreshed only when
                // that integer changes.
                if (_currentSpeed != value)
                {
                    _currentSpeed = value;

                    _speedText.text = _speedString;
                    _speedText.ForceMeshUpdate();
                }
            }
        }

        private void ColorSpeedometerElements(Color color)
        {
            if (_colorNeedle && _needleImage != null)
            {
                _needleImage.color = color;
            }

            if (_colorWhiteZone && _whiteLineImage != null)
            {
                _whiteLineImage.color = color;
            }

            if (_colorIncrements && _whiteZoneIncrements != null)
            {
                foreach (Image whiteZoneIncrementImage in _whiteZoneIncrements)
                {
                    whiteZoneIncrementImage.color = color;
                }
            }

            if (_colorIncrementsNumbers && _whiteZoneIncrementsTextContainers != null)
            {
                foreach (RPMNumberContainerUI rpmNumberContainer in _whiteZoneIncrementsTextContainers)
                {
                    rpmNumberContainer.ChangeColor(color);
                }
            }

            if (_colorGearNumber && _gearNumberText != null)
            {
                _gearNumberText.color = color;
            }
        }

        private void OnCameraHotspotChanged(bool isInteriorHotspot, bool isRearHotspot)
        {
            if (!_hideOnInteriorHotspot)
            {
                return;
            }

            // Deactivating the object also stops LateUpdate until a non-interior hotspot
            // reactivates it. The rear hotspot flag is ignored.
            gameObject.SetActive(!isInteriorHotspot);
        }
    }
}
