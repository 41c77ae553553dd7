using Drasario.DOTS;

using System.Runtime.CompilerServices;

using Unity.Collections;
using Unity.Mathematics;

using UnityEngine;


namespace Drasario.Vehicle.DOTS
{
    /// <summary>
    /// Structure describing the physical state of a native aero wake entity.
    /// </summary>
    public struct NativeAeroWake
    {
        /// <summary>
        /// Shape of the aero wake.
        /// </summary>
        private AeroWakeShape _shape;

        /// <summary>
        /// Minimum length of the aero wake.
        /// </summary>
        private float _minLength;

        /// <summary>
        /// Maximum length of the aero wake.
        /// </summary>
        private float _maxLength;

        /// <summary>
        /// Minimum width of the aero wake.
        /// </summary>
        private float _minWidth;

        /// <summary>
        /// Maximum width of the aero wake.
        /// </summary>
        private float _maxWidth;

        /// <summary>
        /// Length scale factor of the aero wake.
        /// </summary>
        private float _lengthScaleFactor;

        /// <summary>
        /// Width scale factor of the aero wake.
        /// </summary>
        private float _widthScaleFactor;

        /// <summary>
        /// Maximum drag reduction percentage of the aero wake.
        /// </summary>
        private NativeCurve _maxDragReductionPercentageCurve;

        /// <summary>
        /// Drag reduction longitudinal ratio curve of the aero wake.
        /// </summary>
        private NativeCurve _dragReductionLongRatioCurve;

        /// <summary>
        /// Drag reduction lateral ratio curve of the aero wake.
        /// </summary>
        private NativeCurve _dragReductionLatRatioCurve;

        /// <summary>
        /// Current position of the aero wake.
        /// </summary>
        [SerializeField]
        private float3 _currentPosition;

        /// <summary>
        /// Current up direction of the aero wake.
        /// </summary>
        [SerializeField]
        private float3 _currentUpDirection;

        /// <summary>
        /// Current forward direction of the aero wake.
        /// </summary>
        [SerializeField]
        private float3 _currentForwardDirection;

        /// <summary>
        /// Current length of the aero wake.
        /// </summary>
        [SerializeField]
        private float _currentLength;

        /// <summary>
        /// Current width of the aero wake.
        /// </summary>
        [SerializeField]
        private float _currentWidth;

        /// <summary>
        /// Current maximum drag reduction percentage of the aero wake.
        /// </summary>
        [SerializeField]
        private float _currentMaxDragReductionPercentage;

        /// <summary>
        /// Internal maximum drag reduction percentage evaluation curve
        /// </summary>
        private NativeCurve _maxDragReductionPercentageCurveNative;

        /// <summary>
        /// Internal longitudinal drag reduction ratio evaluation curve, based on the wake shape
        /// </summary>
        private NativeCurve _dragReductionLongRatioCurveNative;

        /// <summary>
        /// Internal lateral drag reduction ratio evaluation curve, based on the wake shape
        /// </summary>
        private NativeCurve _dragReductionLatRatioCurveNative;

        /// <summary>
        /// Initializes an aero wake based on aero wake data
        /// </summary>
        /// <param name="shape">Shape of the aero wake.</param>
        internal void ApplyData(AeroWakeData aeroWakeData, AeroWakeShape shape = AeroWakeShape.RECTANGLE)
        {
            // Copies the configured limits and response curves, and zeroes the live state. Until
            // Update runs, the length and width are 0.
            _shape = shape;
            _minLength = aeroWakeData.MinLength;
            _maxLength = aeroWakeData.MaxLength;
            _minWidth = aeroWakeData.MinWidth;
            _maxWidth = aeroWakeData.MaxWidth;
            _lengthScaleFactor = aeroWakeData.LengthScaleFactor;
            _widthScaleFactor = aeroWakeData.WidthScaleFactor;
            _maxDragReductionPercentageCurve = aeroWakeData.MaxDragReductionPercentageCurveNative;
            _dragReductionLongRatioCurve = aeroWakeData.DragReductionLongRatioCurveNative;
            _dragReductionLatRatioCurve = aeroWakeData.DragReductionLatRatioCurveNative;

            _currentPosition = float3.zero;
            _currentUpDirection = float3.zero;
            _currentForwardDirection = float3.zero;
            _currentLength = 0;
            _currentWidth = 0;
            _currentMaxDragReductionPercentage = 0;
        }

        /// <summary>
        /// Updates the aero wake's state based on the provided vehicle data.
        /// </summary>
        /// <param name="currentPosition">Current centered position of front rig</param>
        /// <param name="currentUpDirection">Current up position of vehicle</param>
        /// <param name="currentForwardDirection">Current forward direction of vehicle</param>
        /// <param name="currentLongitudinalVelocity">Current velocity of vehicle on its longitudinal axis</param>
        internal void Update(float3 currentPosition, float3 currentUpDirection, float3 currentForwardDirection, float currentLongitudinalVelocity)
        {
            _currentPosition = currentPosition;
            _currentUpDirection = currentUpDirection;
            _currentForwardDirection = currentForwardDirection;

            // Wake size grows in proportion to forward speed and stays within the configured
            // limits. For example, factor 0.5 at 60 m/s gives 30, clamped to [min, max].
            _currentLength = math.clamp(_lengthScaleFactor * currentLongitudinalVelocity, _minLength, _maxLength);
            _currentWidth = math.clamp(_widthScaleFactor * currentLongitudinalVelocity, _minWidth, _maxWidth);
            // Peak drag reduction depends on speed. It is scaled below by where the follower sits
            // inside the wake.
            _currentMaxDragReductionPercentage = _maxDragReductionPercentageCurve.Evaluate(currentLongitudinalVelocity);
        }

        /// <summary>
        /// Computes the drag reduction ratio at a specified position relative to an aero wake.
        /// </summary>
        /// <param name="longitudinalDistance">Longitudinal distance between the drafting vehicle's position and the leading vehicle's position</param>
        /// <param name="lateralDistance">Lateral distance between the drafting vehicle's position and the leading vehicle's position</param>
        /// <returns>Drag reduction value (vehicle drag multiplier) between 0 and 1 if the vehicle is in the aero wake ; NaN otherwise (vehicle is not in the aero wake)</returns>
        internal float ComputeDragReductionRatio(float longitudinalDistance, float lateralDistance)
        {
            switch (_shape)
            {
                case AeroWakeShape.RECTANGLE:
                    // Normalised coordinates: 0..1 runs back along the wake, and -1..1 spans its
                    // full width around the centre line. A zero length or width (before Update)
                    // gives a division by zero, so the range checks fail or yield NaN.
                    float longRatio = longitudinalDistance / _currentLength;
                    float latRatio = lateralDistance / (_currentWidth * 0.5f);

                    if (longRatio >= 0 && longRatio <= 1 && latRatio >= -1 && latRatio <= 1)
                    {
                        return _dragReductionLongRatioCurve.Evaluate(longRatio) * _dragReductionLatRatioCurve.Evaluate(latRatio);
                    }
                    return float.NaN;
                // Only the rectangle shape is evaluated. Any other shape reports not in the wake.
                default:
                    return float.NaN;
            }
        }

        /// <summary>
        /// Checks if the vehicle is drafting, with an additional parameter for drag reduction value when it is
        /// </summary>
        /// <param name="followingVehiclePosition">Position of the following vehicle (that might be drafting behind another one)</param>
        /// <param name="aeroWake">Aero Wake structure of the drafted vehicle</param>
        /// <param name="dragReductionPercentage">The calculated drag reduction percentage between 0 and 1 ; NaN if the vehicle is not drafting</param>
        /// <returns>True if the vehicle is drafting ; False otherwise</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool CheckIsDrafting(float3 followingVehiclePosition, in NativeAeroWake aeroWake, out float dragReductionPercentage)
        {
            // Projects the follower's offset onto the wake's rearward axis and onto its lateral
            // axis (up × forward). Both directions are assumed to be unit vectors; otherwise the
            // distances scale with their length.
            float3 wakeToVehicle = followingVehiclePosition - aeroWake._currentPosition;
            float longitudinalDistance = -math.dot(wakeToVehicle, aeroWake._currentForwardDirection);
            float lateralDistance = math.dot(wakeToVehicle, math.cross(aeroWake._currentUpDirection, aeroWake._currentForwardDirection));

            // A NaN ratio means the follower is outside the wake. Inside, the ratio is computed a
            // second time and multiplied by the speed-dependent maximum.
            if (!float.IsNaN(aeroWake.ComputeDragReductionRatio(longitudinalDistance, lateralDistance)))
            {
                dragReductionPercentage = aeroWake._currentMaxDragReductionPercentage * aeroWake.ComputeDragReductionRatio(longitudinalDistance, lateralDistance);
                return true;
            }
            else
            {
                dragReductionPercentage = float.NaN;
                return false;
            }
        }
    }
}
