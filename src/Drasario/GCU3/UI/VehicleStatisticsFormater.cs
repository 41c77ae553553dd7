/*
 * Turns raw vehicle statistics into display strings, either as plain values with a unit suffix for
 * the current unit system or as scores mapped linearly onto 0 to _maxScore between configurable
 * bounds. Higher-is-better stats (max speed, horse power, handling) use GetMaxScore.
 * Lower-is-better stats (acceleration time, braking distance, weight, weight per horse power) use
 * GetMinScore. The Differencial variants format a difference between two vehicles: value
 * differences reuse the plain formatter, and score differences shift the difference by one bound
 * so that the score formula yields the difference in score units.
 */
using Drasario.Core;
using Drasario.Game;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.GCU3.UI
{
    [Drasario.Common.UseVisualElements]
    public sealed class VehicleStatisticsFormater : ScriptableObject
    {
        /// <summary>
        /// Upper end of every score; a stat sitting exactly on its best bound scores this value.
        /// </summary>
        [SerializeField]
        private float _maxScore = 10;
        public float MaxScore => _maxScore;

        /// <summary>
        /// Speed, distance and weight bounds are converted with ToDefaultUnit each time they are
        /// read, not cached.
        /// </summary>
        [SerializeField]
        private Speed _maxSpeedMin = default;
        [SerializeField]
        private Speed _maxSpeedMax = default;
        public float MaxSpeedMin => _maxSpeedMin.ToDefaultUnit();
        public float MaxSpeedMax => _maxSpeedMax.ToDefaultUnit();

        [SerializeField]
        private float _accelerationMin = default;
        [SerializeField]
        private float _accelerationMax = default;
        public float AccelerationMin => _accelerationMin;
        public float AccelerationMax => _accelerationMax;

        [SerializeField]
        private Distance _brakeMin = default;
        [SerializeField]
        private Distance _brakeMax = default;
        public float BrakeMin => _brakeMin.ToDefaultUnit();
        public float BrakeMax => _brakeMax.ToDefaultUnit();

        [SerializeField]
        private float _handlingMin = default;
        [SerializeField]
        private float _handlingMax = 10;
        public float HandlingMin => _handlingMin;
        public float HandlingMax => _handlingMax;

        /// <summary>
        /// Declared max first; WeightPerHorsePowerScoreFormater also divides the weight bounds by
        /// these two values.
        /// </summary>
        [SerializeField]
        private float _horsePowerMax = 1000;
        [SerializeField]
        private float _horsePowerMin = default;
        public float HorsePowerMax => _horsePowerMax;
        public float HorsePowerMin => _horsePowerMin;

        [SerializeField]
        private Weight _weightMin = default;
        [SerializeField]
        private Weight _weightMax = default;
        public float WeightMin => _weightMin.ToDefaultUnit();
        public float WeightMax => _weightMax.ToDefaultUnit();

        [SerializeField]
        private float _minDifferiencialForShow = 0.1f;

        public float MinDifferiencialForShow => _minDifferiencialForShow;

        /// <summary>
        /// Linear map where minValue scores 0 and maxValue scores _maxScore, with no clamping. With
        /// bounds 100 to 300 and _maxScore 10, 200 gives 5 and 350 gives 12.5. The two bounds must
        /// differ.
        /// </summary>
        private float GetMaxScore(float score, float minValue, float maxValue)
        {
            return _maxScore * ((score - minValue) / (maxValue - minValue));
        }

        /// <summary>
        /// Inverted map for lower-is-better stats, where minValue scores _maxScore and maxValue
        /// scores 0. With bounds 2 to 10 and _maxScore 10, a value of 4 gives 10 * (1 - 2/8) = 7.5.
        /// </summary>
        private float GetMinScore(float score, float minValue, float maxValue)
        {
            return _maxScore * (1 - (score - minValue) / (maxValue - minValue));
        }

        public string MaxSpeedScoreFormater(float maxSpeed, bool showUnits)
        {
            // Always two decimals and never a unit; interpolation uses the current culture's
            // decimal separator.
            return $"{GetMaxScore(maxSpeed, _maxSpeedMin.ToDefaultUnit(), _maxSpeedMax.ToDefaultUnit()):0.00}";
        }

        /// <summary>
        /// The suffix follows the current system's speed unit; an unlisted unit throws
        /// NotImplementedException even when no suffix is requested.
        /// </summary>
        public string MaxSpeedFormater(float maxSpeed, bool showUnits)
        {
            if (showUnits)
            {
                switch (SystemOfUnits.CurrentSystem.DefaultSpeedUnit)
                {
                    case SpeedUnit.KMH:
                        return $"{maxSpeed:0.0} kmh";
                    case SpeedUnit.MPH:
                        return $"{maxSpeed:0.0} mph";
                    case SpeedUnit.MS:
                        return $"{maxSpeed:0.0} ms";
                    default:
                        throw new System.NotImplementedException();
                }
            }
            else
            {
                switch (SystemOfUnits.CurrentSystem.DefaultSpeedUnit)
                {
                    case SpeedUnit.KMH:
                        return $"{maxSpeed:0.0}";
                    case SpeedUnit.MPH:
                        return $"{maxSpeed:0.0}";
                    case SpeedUnit.MS:
                        return $"{maxSpeed:0.0}";
                    default:
                        throw new System.NotImplementedException();
                }
            }
        }

        /// <summary>
        /// Value differences go through the plain formatter unchanged, so a negative difference
        /// prints with its minus sign.
        /// </summary>
        public string MaxSpeedDifferencialFormater(float differencial, bool showUnits)
        {
            return MaxSpeedFormater(differencial, showUnits);
        }
        /// <summary>
        /// Adding the lower bound cancels it inside GetMaxScore, giving _maxScore * differential /
        /// (max - min); with bounds 100 to 300, a difference of 20 gives 1.00.
        /// </summary>
        public string MaxSpeedScoreDifferencialFormater(float differential, bool showUnits)
        {
            return MaxSpeedScoreFormater(differential + _maxSpeedMin.ToDefaultUnit(), showUnits);
        }


        public string AccelerationScoreFormater(float acceleration, bool showUnits)
        {
            return $"{GetMinScore(acceleration, _accelerationMin, _accelerationMax):0.00}";
        }

        public string AccelerationFormater(float acceleration, bool showUnits)
        {
            // Two decimals, with an "s" suffix when units are shown.
            return showUnits == true ? $"{acceleration:0.00}s" : $"{acceleration:0.00}";
        }

        public string HorsePowerFormater(float horsePower, bool showUnits)
        {
            // The "0" format rounds to whole horse power.
            return showUnits == true ? $"{horsePower:0} hp" : $"{horsePower:0}";
        }

        /// <summary>
        /// More power scores higher; with bounds 0 to 1000 and _maxScore 10, 250 hp gives 2.50.
        /// </summary>
        public string HorsePowerScoreFormater(float horsePower, bool showUnits)
        {
            return $"{GetMaxScore(horsePower, _horsePowerMin, _horsePowerMax):0.00}";
        }

        public string WeightPerHorsePowerFormater(float weightPerHorsePower, bool showUnits)
        {
            return showUnits == true ? $"{weightPerHorsePower:0.00} kg/hp" : $"{weightPerHorsePower:0.00}";
        }

        public string WeightPerHorsePowerScoreFormater(float horsePower, bool showUnits)
        {
            // Range runs from lightest weight over most power to heaviest over least, and the
            // lower-is-better formula is used on it. With the default _horsePowerMin of 0 the
            // upper bound divides by zero.
            return $"{GetMinScore(horsePower, _weightMin.ToDefaultUnit() / _horsePowerMax, _weightMax.ToDefaultUnit() / _horsePowerMin):0.00}";
        }

        public string AccelerationDifferencialFormater(float differencial, bool showUnits)
        {
            return AccelerationFormater(differencial, showUnits);
        }
        /// <summary>
        /// Adding the upper bound inside GetMinScore gives -_maxScore * differential / (max - min),
        /// so the sign flips: with bounds 2 to 10, a difference of -1 second shows 1.25, a better
        /// score.
        /// </summary>
        public string AccelerationScoreDifferencialFormater(float differential, bool showUnits)
        {
            return AccelerationScoreFormater(differential + _accelerationMax, showUnits);
        }


        /// <summary>
        /// A shorter braking distance scores higher, as with acceleration time.
        /// </summary>
        public string BrakeScoreFormater(float brake, bool showUnits)
        {
            return $"{GetMinScore(brake, _brakeMin.ToDefaultUnit(), _brakeMax.ToDefaultUnit()):0.00}";
        }

        /// <summary>
        /// The suffix follows the current distance unit; an unlisted unit throws in both branches.
        /// </summary>
        public string BrakeFormater(float brake, bool showUnits)
        {
            if (showUnits)
            {
                switch (SystemOfUnits.CurrentSystem.DefaultDistanceUnit)
                {
                    case DistanceUnit.Foot:
                        return $"{brake:0.00} ft";
                    case DistanceUnit.Inch:
                        return $"{brake:0.00} in";
                    case DistanceUnit.Kilometer:
                        return $"{brake:0.00} km";
                    case DistanceUnit.Meter:
                        return $"{brake:0.00} m";
                    case DistanceUnit.Mile:
                        return $"{brake:0.00} mi";
                    case DistanceUnit.Yard:
                        return $"{brake:0.00} yd";
                    default:
                        throw new System.NotImplementedException();
                }
            }
            else
            {
                switch (SystemOfUnits.CurrentSystem.DefaultDistanceUnit)
                {
                    case DistanceUnit.Foot:
                        return $"{brake:0.00}";
                    case DistanceUnit.Inch:
                        return $"{brake:0.00}";
                    case DistanceUnit.Kilometer:
                        return $"{brake:0.00}";
                    case DistanceUnit.Meter:
                        return $"{brake:0.00}";
                    case DistanceUnit.Mile:
                        return $"{brake:0.00}";
                    case DistanceUnit.Yard:
                        return $"{brake:0.00}";
                    default:
                        throw new System.NotImplementedException();
                }
            }
        }

        public string BrakeDifferencialFormater(float differencial, bool showUnits)
        {
            return BrakeFormater(differencial, showUnits);
        }
        /// <summary>
        /// Same sign-flipping shift as for acceleration, so a shorter braking distance gives a
        /// positive score difference.
        /// </summary>
        public string BrakeScoreDifferencialFormater(float differencial, bool showUnits)
        {
            return BrakeScoreFormater(differencial + _brakeMax.ToDefaultUnit(), showUnits);
        }


        /// <summary>
        /// Handling has no unit, so the output is the same two-decimal number either way.
        /// </summary>
        public string HandlingFormater(float handling, bool showUnits)
        {
            return $"{handling:0.00}";
        }

        public string HandlingDifferencialFormater(float differencial, bool showUnits)
        {
            return HandlingFormater(differencial, showUnits);
        }

        public string HandlingScoreFormater(float handling, bool showUnits)
        {
            return $"{GetMaxScore(handling, _handlingMin, _handlingMax):0.00}";
        }

        /// <summary>
        /// Shifted by the lower bound as for max speed, so the result is _maxScore * differential /
        /// (max - min).
        /// </summary>
        public string HandlingScoreDifferencialFormater(float differential, bool showUnits)
        {
            return HandlingScoreFormater(differential + _handlingMin, showUnits);
        }


        /// <summary>
        /// A lighter vehicle scores higher; with bounds of 1000 to 2000 kg and _maxScore 10, a 1250
        /// kg car gives 7.50.
        /// </summary>
        public string WeightScoreFormater(float weight, bool showUnits)
        {
            return $"{GetMinScore(weight, _weightMin.ToDefaultUnit(), _weightMax.ToDefaultUnit()):0.00}";
        }

        /// <summary>
        /// Whole numbers through the "0" format; the suffix follows the current weight unit, with
        /// Ton and Tonne given different suffixes.
        /// </summary>
        public string WeightFormater(float weight, bool showUnits)
        {
            if (showUnits)
            {
                switch (SystemOfUnits.CurrentSystem.DefaultWeightUnit)
                {
                    case WeightUnit.Gram:
                        return $"{weight:0} g";
                    case WeightUnit.Kilogram:
                        return $"{weight:0} kg";
                    case WeightUnit.Milligram:
                        return $"{weight:0} mg";
                    case WeightUnit.Ounce:
                        return $"{weight:0} oz";
                    case WeightUnit.Pound:
                        return $"{weight:0} lb";
                    case WeightUnit.Ton:
                        return $"{weight:0} tons";
                    case WeightUnit.Tonne:
                        return $"{weight:0} t";
                    default:
                        throw new System.NotImplementedException();
                }
            }
            else
            {
                switch (SystemOfUnits.CurrentSystem.DefaultWeightUnit)
                {
                    case WeightUnit.Gram:
                        return $"{weight:0}";
                    case WeightUnit.Kilogram:
                        return $"{weight:0}";
                    case WeightUnit.Milligram:
                        return $"{weight:0}";
                    case WeightUnit.Ounce:
                        return $"{weight:0}";
                    case WeightUnit.Pound:
                        return $"{weight:0}";
                    case WeightUnit.Ton:
                        return $"{weight:0}";
                    case WeightUnit.Tonne:
                        return $"{weight:0}";
                    default:
                        throw new System.NotImplementedException();
                }
            }
        }

        public string WeightDifferencialFormater(float differencial, bool showUnits)
        {
            return WeightFormater(differencial, showUnits);
        }
        /// <summary>
        /// Shifted by the upper bound as for brake, so a lighter vehicle yields a positive score
        /// difference.
        /// </summary>
        public string WeightScoreDifferencialFormater(float differencial, bool showUnits)
        {
            return WeightScoreFormater(differencial + _weightMax.ToDefaultUnit(), showUnits);
        }


        /// <summary>
        /// Rounds to the nearest integer first, so PI is always shown without decimals.
        /// </summary>
        public string PIFormater(float pi, bool showUnits)
        {
            return $"{Mathf.RoundToInt(pi):0}";
        }

        public string PIDifferencialFormater(float differencial, bool showUnits)
        {
            return PIFormater(differencial, showUnits);
        }
        /// <summary>
        /// The PI score difference is the same rounded integer as the value difference; no bound
        /// shift applies.
        /// </summary>
        public string PIScoreDifferencialFormater(float differencial, bool showUnits)
        {
            return PIFormater(differencial, showUnits);
        }
    }
}
