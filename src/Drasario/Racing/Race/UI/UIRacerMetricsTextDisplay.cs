/*
 * Turns a DynamicSensor choice into a number read from the vehicle's data or dynamics module, and
 * shows it as text. RetrieveDynamicsValue returns 0 without a vehicle and throws for sensors it
 * does not list. The display sizes a reusable string buffer in Start according to its sensor. In
 * each LateUpdate it fetches the reading, rounds it, writes it into that buffer through
 * NoAllocStringHelper and assigns the buffer to a TextMeshPro label.
 */
using System;
using Drasario.Core.UI;
using Drasario.Racing.Actor.VehicleActor;
using TMPro;
using UnityEngine;

namespace Drasario.Racing.Race.UI
{
    public static class UIRacerMetricsSensors
    {
        public static float RetrieveDynamicsValue(IVehicleActor vehicleActor, DynamicSensor sensor)
        {
            if (vehicleActor != null)
            {
                switch (sensor)
                {
                    case DynamicSensor.Velocity:
                        // Both speed readings are made absolute, so reverse motion shows a
                        // positive speed. They differ only in the unit conversion used.
                        return Mathf.Abs(vehicleActor.DataModule.Speed.ToReferenceUnit());
                    case DynamicSensor.VelocityInCurrentSystem:
                        return Mathf.Abs(vehicleActor.DataModule.Speed.ToDefaultUnit());
                    case DynamicSensor.RPM:
                        return vehicleActor.DynamicsModule.Dynamics.NativeEngine.Rpm;
                    case DynamicSensor.FilteredRPM:
                        return vehicleActor.DynamicsModule.Dynamics.NativeEngine.RpmFiltered;
                    case DynamicSensor.HandBrake:
                        return Mathf.Abs(vehicleActor.DynamicsModule.Dynamics.BrakingControl.HandBrakePosition);
                    case DynamicSensor.CurrentRPMOverAutoShiftUpRPM:
                        // The auto upshift point is the coefficient times the redline. For
                        // example, a coefficient of 0.9 with a redline of 7000 gives 6300, so 3150
                        // rpm returns 0.5.
                        var autoUpShift = vehicleActor.DynamicsModule.Dynamics.DynamicsData.GearBoxData.AutoShiftUpCoefficient *
                                          vehicleActor.DynamicsModule.Dynamics.NativeEngine.RedLineRpm;
                        return vehicleActor.DynamicsModule.Dynamics.NativeEngine.Rpm / autoUpShift;
                    case DynamicSensor.GearRatio:
                        // The gear ratio id is cast to int; the method then returns it as a float.
                        return (int)vehicleActor.DynamicsModule.Dynamics.NativeGearBox.RatioId;
                    case DynamicSensor.RedLineRpm:
                        return vehicleActor.DynamicsModule.Dynamics.NativeEngine.RedLineRpm;
                    case DynamicSensor.MaxRpm:
                        return vehicleActor.DynamicsModule.Dynamics.NativeEngine.MaxRpm;
                    default:
                        throw new NotImplementedException();
                }
            }

            return 0f;
        }
    }

    public class UIRacerMetricsTextDisplay : UIRacerMetricsBehaviour
    {
        [SerializeField] private DynamicSensor _sensor = DynamicSensor.VelocityInCurrentSystem;
        [SerializeField] private TextMeshProUGUI _text;

        /// <summary>
        /// The buffer is rewritten in place by NoAllocStringHelper; its starting length is set per
        /// sensor in InitDisplayParameters.
        /// </summary>
        private string _contentStr = "";
        
        /// <summary>
        /// Gear ids 0 and 1 are shown as letters; any higher id is a forward gear shown one lower.
        /// </summary>
        const int REVERSE_GEAR_ID = 0;
        const int NEUTRAL_GEAR_ID = 1;

        private void Start()
        {
            InitDisplayParameters();
        }

        private void LateUpdate()
        {
            var sensorValue = UIRacerMetricsSensors.RetrieveDynamicsValue(this.Actor, _sensor);
            // Only speed, rpm and gear sensors have a formatting branch here; any other sensor
            // reaches the default branch and throws.
            switch (_sensor)
            {
                case DynamicSensor.Velocity:
                case DynamicSensor.VelocityInCurrentSystem:
                    var roundSpeed = Mathf.RoundToInt(sensorValue);
                    NoAllocStringHelper.FormatSpeedCounter(ref _contentStr, roundSpeed);
                    break;
                case DynamicSensor.RPM:
                case DynamicSensor.FilteredRPM:
                case DynamicSensor.RedLineRpm:
                case DynamicSensor.MaxRpm:
                    var roundRpm = Mathf.RoundToInt(sensorValue);
                    NoAllocStringHelper.FormatNumber(ref _contentStr, roundRpm);
                    break;

                case DynamicSensor.GearRatio:
                    var roundGear = Mathf.RoundToInt(sensorValue);
                    if (roundGear == REVERSE_GEAR_ID)
                    {
                        // Fills the two-character gear buffer with "R " so that no digit from an
                        // earlier gear remains.
                        NoAllocStringHelper.ReplaceChar(ref _contentStr, 0, 'R');
                        NoAllocStringHelper.ReplaceChar(ref _contentStr, 1, ' ');
                    }
                    else if (roundGear == NEUTRAL_GEAR_ID)
                    {
                        NoAllocStringHelper.ReplaceChar(ref _contentStr, 0, 'N');
                        NoAllocStringHelper.ReplaceChar(ref _contentStr, 1, ' ');
                    }
                    else
                    {
                        // Nut the gear ratio is not exactly the gear number, so we nned to adjust it by one to get the right number of gear
                        NoAllocStringHelper.FormatNumber(ref _contentStr, roundGear - 1);
                    }

                    break;
                default:
                    throw new NotImplementedException();
            }

            _text.text = _contentStr;
            // Marks the label dirty so it redraws even when the same buffer, edited in place, is
            // assigned again.
            _text.SetAllDirty();
        }

        /// <summary>
        /// Buffer widths: three digits for speed, five for revs, two for gear.
        /// </summary>
        private void InitDisplayParameters()
        {
            // A sensor not listed here keeps the empty starting buffer.
            switch (_sensor)
            {
                case DynamicSensor.Velocity:
                case DynamicSensor.VelocityInCurrentSystem:
                    _contentStr = "000";
                    break;
                case DynamicSensor.RPM:
                case DynamicSensor.FilteredRPM:
                case DynamicSensor.RedLineRpm:
                case DynamicSensor.MaxRpm:
                    _contentStr = "00000";
                    break;
                case DynamicSensor.GearRatio:
                    _contentStr = "00";
                    break;
            }
        }
    }
}
