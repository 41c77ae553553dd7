/*
 * Serialized settings for car vibrations. They hold per-event vibration entries for collisions,
 * landing, rolling, drifting, gear shifts, handbrake and race start, plus DualSense haptics
 * values. Array groups are searched in order, and the first entry whose IsValid accepts the given
 * speed and physics material guid wins. Single entries are returned as they are, with no check.
 * Gear-shift clips are chosen by comparing the current and previous gearbox infos and by whether
 * the gearbox is automatic.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Physics.Dynamics;
using Drasario.Racing.Controller;
using System;
using UnityEngine;

namespace Drasario.Racing.Vibrations
{
    [UseVisualElements]
    public sealed class CarVibrationGameModeModuleParameters : IGameModeModuleParameters
    {
        /// <summary>
        /// The default is 0.08.
        /// </summary>
        [SerializeField]
        private float _minDriftCoefficient = 0.08f;

        public float MinDriftCoefficient
        {
            get => _minDriftCoefficient;
            // The setter clamps to 0..1, so 1.5 becomes 1 and -0.2 becomes 0. Inspector edits
            // write the serialized field directly and bypass this clamp.
            set => _minDriftCoefficient = Mathf.Clamp01(value);
        }

        #region Collisions
        /// <summary>
        /// Entry order matters in every array group. The lookup returns the first entry that
        /// accepts the speed and material, so a narrower entry placed after a broader one that
        /// overlaps it is never reached in the overlap.
        /// </summary>
        [Header("Collision"), SerializeField]
        private CarVibrationParameters[] _collisionImpactCar;
        [SerializeField]
        private CarVibrationParameters[] _collisionImpactRoad;
        [SerializeField]
        private CarVibrationParameters[] _collisionSlideCar;
        [SerializeField]
        private CarVibrationParameters[] _collisionSlideRoad;

        public CarVibrationParameters[] CollisionImpactCar => _collisionImpactCar;
        public CarVibrationParameters[] CollisionImpactRoad => _collisionImpactRoad;
        public CarVibrationParameters[] CollisionSlideCar => _collisionSlideCar;
        public CarVibrationParameters[] CollisionSlideRoad => _collisionSlideRoad;
        #endregion

        #region Jumping
        /// <summary>
        /// A single entry, returned with no speed or material check.
        /// </summary>
        [Header("Jumping"), SerializeField]
        private CarVibrationParameters _jumpLanding;
        public CarVibrationParameters JumpLanding => _jumpLanding;
        #endregion

        #region Rolling
        [Header("Rolling"), SerializeField]
        private CarVibrationParameters[] _rolling;
        [SerializeField]
        private CarVibrationParameters[] _rollingRoadSide;

        public CarVibrationParameters[] Rolling => _rolling;
        public CarVibrationParameters[] RollingRoadSide => _rollingRoadSide;
        #endregion

        #region Drifting
        [Header("Drifting"), SerializeField]
        private CarVibrationParameters[] _drifting;

        public CarVibrationParameters[] Drifting => _drifting;

        #endregion

        #region Shifting
        /// <summary>
        /// Plain VibrationData, picked by FindGearBoxVibrationData from the shift direction and the
        /// gearbox mode.
        /// </summary>
        [Header("Shifting"), SerializeField]
        private VibrationData _shiftingDownAuto;
        [SerializeField]
        private VibrationData _shiftingUpAuto;
        [SerializeField]
        private VibrationData _shiftingDownManual;
        [SerializeField]
        private VibrationData _shiftingUpManual;

        public VibrationData ShiftingDownAuto => _shiftingDownAuto;
        public VibrationData ShiftingUpAuto => _shiftingUpAuto;
        public VibrationData ShiftingDownManual => _shiftingDownManual;
        public VibrationData ShiftingUpManual => _shiftingUpManual;

        #endregion

        #region HandBrake
        [Header("Handbrake"), SerializeField]
        private CarVibrationParameters _handbrakeActive;

        public CarVibrationParameters HandBrakeActive => _handbrakeActive;
        #endregion

        #region RaceStart

        [Header("Race Start"), SerializeField]
        private VibrationData _raceStartCount;
        [SerializeField]
        private VibrationData _raceStartGo;

        public VibrationData RaceStartCount => _raceStartCount;
        public VibrationData RaceStartGo => _raceStartGo;
        #endregion

        #region DualSense Haptics

        /// <summary>
        /// Range limits only the inspector slider for the intensity fields; the timer and period
        /// fields have no range limit.
        /// </summary>
        [Header("DualSense Haptics"), SerializeField, Range(0f, 1f)]
        private float _shiftUpIntensity = 0.9f;
        [SerializeField]
        private float _shiftUpTimer = 0.1f;

        [SerializeField]
        private float _limitedPeriod = 0.1f;
        /// <summary>
        /// Starts as a new Gradient so the property has an object to return even before the asset
        /// is edited.
        /// </summary>
        [SerializeField] private Gradient _limitedColorGradient = new Gradient();

        [SerializeField, Range(0f, 1f)]
        private float _rpmScaleFactor = 0.9f;
        [SerializeField] private Gradient _rpmColorGradient = new Gradient();

        [SerializeField, Range(0f, 1f)]
        private float _brakingIntensity = 0.9f;

        public float ShiftUpIntensity => _shiftUpIntensity;
        public float ShiftUpTimer => _shiftUpTimer;
        public float LimitedPeriod => _limitedPeriod;
        public Gradient LimitedColorGradient => _limitedColorGradient;
        public float RpmScaleFactor => _rpmScaleFactor;
        public Gradient RpmColorGradient => _rpmColorGradient;
        public float BrakingIntensity => _brakingIntensity;
        #endregion

        /// <summary>
        /// Impact lookups match on normal velocity in km/h and pass Guid.Empty as the material. The
        /// slide lookups below use tangential velocity together with the other collider's material
        /// guid.
        /// </summary>
        public CarVibrationParameters FindCollisionImpactCarVibrationParameters(CollisionEventArgs args)
        {
            return FindCarVibrationParameters(_collisionImpactCar, args.NormalVelocityInKmph, Guid.Empty);
        }

        public CarVibrationParameters FindCollisionSlideCarVibrationParameters(CollisionEventArgs args)
        {
            return FindCarVibrationParameters(_collisionSlideCar, args.TangentialVelocityInKmph, args.OtherPhysicsMaterialExtraInfosGuid);
        }

        public CarVibrationParameters FindCollisionImpactRoadVibrationParameters(CollisionEventArgs args)
        {
            return FindCarVibrationParameters(_collisionImpactRoad, args.NormalVelocityInKmph, Guid.Empty);
        }

        public CarVibrationParameters FindCollisionSlideRoadVibrationParameters(CollisionEventArgs args)
        {
            return FindCarVibrationParameters(_collisionSlideRoad, args.TangentialVelocityInKmph, args.OtherPhysicsMaterialExtraInfosGuid);
        }

        /// <summary>
        /// roadSide only selects which array is searched; both arrays go through the same
        /// first-match search.
        /// </summary>
        public CarVibrationParameters FindRollingVibrationParameters(float velocity, Guid physicsMaterialGUID, bool roadSide)
        {
            if (roadSide)
            {
                return FindCarVibrationParameters(_rollingRoadSide, velocity, physicsMaterialGUID);
            }
            return FindCarVibrationParameters(_rolling, velocity, physicsMaterialGUID);
        }

        public CarVibrationParameters FindDriftingVibrationParameters(float velocity, Guid physicsMaterialGUID)
        {
            return FindCarVibrationParameters(_drifting, velocity, physicsMaterialGUID);
        }

        /// <summary>
        /// Returns the landing entry directly, which is null when unset.
        /// </summary>
        public CarVibrationParameters FindCollisionLandingVibrationParameters()
        {
            return _jumpLanding;
        }

        /// <summary>
        /// Up-shift is tested before down-shift. When neither holds, null is returned, so callers
        /// must handle the case of no clip.
        /// </summary>
        public VibrationData FindGearBoxVibrationData(
            CarVibrationController.GearBoxVibrationInfos gearBoxVibrationInfos,
            CarVibrationController.GearBoxVibrationInfos previousgearBoxVibrationInfos,
            bool isAutomatic)
        {
            if (gearBoxVibrationInfos.HasShiftedUp(previousgearBoxVibrationInfos))
            {
                if (isAutomatic)
                {
                    return _shiftingUpAuto;
                }
                else
                {
                    return _shiftingUpManual;
                }
            }
            else if (gearBoxVibrationInfos.HasShiftedDown(previousgearBoxVibrationInfos))
            {
                if (isAutomatic)
                {
                    return _shiftingDownAuto;
                }
                else
                {
                    return _shiftingDownManual;
                }
            }
            return null;
        }

        public VibrationData FindRaceStartCountVibration()
        {
            return _raceStartCount;
        }

        public VibrationData FindRaceStartGoVibration()
        {
            return _raceStartGo;
        }

        public CarVibrationParameters FindHandbrakeActiveVibration()
        {
            return _handbrakeActive;
        }

        /// <summary>
        /// Linear first-match search. A null array or no match gives null, and null entries are
        /// skipped. For example, with [null, A, B] where A and B both accept the speed, index 0 is
        /// skipped and A is returned, so B is never checked.
        /// </summary>
        CarVibrationParameters FindCarVibrationParameters(CarVibrationParameters[] parameters, float speedRef, Guid physicsMaterialGUID)
        {
            if (parameters != null)
            {
                for (int i = 0; i < parameters.Length; i++)
                {
                    if (parameters[i] != null && parameters[i].IsValid(speedRef, physicsMaterialGUID))
                    {
                        return parameters[i];
                    }
                }
            }
            return null;
        }
    }
}
