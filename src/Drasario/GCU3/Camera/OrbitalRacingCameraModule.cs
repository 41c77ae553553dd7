/*
 * Drives an orbital Cinemachine camera from the orbital camera input of a GCU3 vehicle input
 * controller. GCU3RacingCamera calls Initialize, which caches the virtual camera, its transposer
 * and the starting follow offset, and builds rear view bounds from the stick angle. Each Update
 * turns the input into an angle, from mouse x across the screen or from the stick direction,
 * places that angle on a circle, and smooth-damps the follow offset toward it. With no input the
 * offset snaps back. Entering or leaving the rear stick sector shows or cancels the racing
 * camera's rear view hotspot.
 */
using Drasario.Racing.Actor.VehicleActor;
using Cinemachine;
using Drasario.Common;
using Drasario.GCU3.GameController;
using Drasario.GCU3.InputController;
using Drasario.GCU3.UI;
using Drasario.Racing.Actor;
using Drasario.Racing.Camera;
using UnityEngine;
using UnityEngine.Assertions;

namespace Drasario.GCU3.Camera
{
    using VehicleActor = Drasario.Racing.Actor.VehicleActor;
[RequireComponent(typeof(CinemachineVirtualCamera))]
public sealed class OrbitalRacingCameraModule : MonoBehaviour
{
    /// <summary>
    /// Width in degrees of the rear view sector, centred on stick-down, with half on each side.
    /// </summary>
    [SerializeField][Range(0, 360)] private float _rearViewStickAngle = 25;
    /// <summary>
    /// Smooth time in seconds, used for both the follow offset damping and the mouse angle damping.
    /// </summary>
    [SerializeField][Range(0, 5)] private float _cameraSmoothTime = 0.3f;
    /// <summary>
    /// Maximum speed of the mouse angle SmoothDamp, in degrees per second.
    /// </summary>
    [SerializeField][Range(0, 300)] private float _mouseMaxDampVelocity = 40f;

    private GCU3RacingCamera _racingCamera;
    private OrbitalCameraInputControl _inputControl;

    private bool _isActive;
    private Vector3 _joystickDampVelocity = Vector3.zero;
    private float _mouseDampVelocity;

    /// <summary>
    /// Read from the transposer in Initialize; restored on enable and whenever input stops.
    /// </summary>
    private Vector3 _initialFollowOffset = Vector3.zero;
    private CinemachineTransposer _cinemachineTransposer;
    private CinemachineVirtualCamera _cinemachineVirtualCamera;
    private float _angle;

    private RearViewBounds _rearViewBounds;
    /// <summary>
    /// Previous frame's rear view state, so the hotspot calls fire only on entering or leaving the
    /// zone and not on every frame inside it.
    /// </summary>
    private bool _wasInRearZone;

    private void OnDestroy()
    {
        _racingCamera = null;
        _inputControl = null;
        _cinemachineTransposer = null;
        _cinemachineVirtualCamera = null;
    }

    private void OnEnable()
    {
        // Null until Initialize has run, so an enable before that skips the reset.
        if (_cinemachineTransposer != null)
        {
            _cinemachineTransposer.m_FollowOffset = _initialFollowOffset;
        }

        _angle = 0;
        _isActive = true;
        _wasInRearZone = false;
    }

    private void OnDisable()
    {
        _isActive = false;
    }

    private void Update()
    {
        // Skips frames with no input control, which happens before Initialize or when the
        // controller is not a GCU3VehicleInputController, and frames where deltaTime is zero.
        if (!_isActive || _inputControl == null || Time.deltaTime <= 0)
        {
            return;
        }

        var inputValue = _inputControl.Position;
        // A keyboard handler means Position holds a mouse screen coordinate, which ComputeAngle
        // maps across Screen.width, instead of a stick direction.
        bool isMouseOrbitalMove = _inputControl.Handler is KeyboardOrbitalCameraControlHandler;
        bool isMovingCamera = IsMovingCamera();

        // Rear view logic using a bool state
        bool isInRearViewZone = IsInRearViewZone(inputValue) && isMovingCamera;
        if (isInRearViewZone && !_wasInRearZone)
        {
            _racingCamera.DisplayRearViewHotspot();
        }

        if (_wasInRearZone && !isInRearViewZone)
        {
            _racingCamera.CancelCurrentHotSpot();
        }
        
        if (isMovingCamera)
        {
            float angle = ComputeAngle(inputValue, isMouseOrbitalMove);
            Vector3 vectorPosition = ComputeDamping(angle);

            // The damping velocity carries across frames, and the offset reaches the target in
            // roughly _cameraSmoothTime seconds.
            _cinemachineTransposer.m_FollowOffset = 
                Vector3.SmoothDamp(_cinemachineTransposer.m_FollowOffset, vectorPosition, ref _joystickDampVelocity, _cameraSmoothTime);

        }
        else
        {
            // Resetting the angle makes the next mouse move damp from zero again instead of from
            // the old angle.
            if (_angle != 0)
            {
                _angle = 0;
            }

            // Snaps back at once, without damping.
            _cinemachineTransposer.m_FollowOffset = _initialFollowOffset;
        }

        _wasInRearZone = isInRearViewZone;
    }

    public void Initialize(GCU3RacingCamera racingCamera, VehicleActor.VehicleInputControllerActorModule inputModule)
    {
        _racingCamera = racingCamera;
        _cinemachineVirtualCamera = GetComponent<CinemachineVirtualCamera>();
        _cinemachineTransposer = _cinemachineVirtualCamera.GetCinemachineComponent<CinemachineTransposer>();
        _initialFollowOffset = _cinemachineTransposer.m_FollowOffset;

        if (inputModule.InputController is GCU3VehicleInputController gcu3VehicleInputController)
        {
            _inputControl = gcu3VehicleInputController.OrbitalCamera;
        }

        _rearViewBounds = new RearViewBounds(_rearViewStickAngle);
    }

    private bool IsMovingCamera()
    {
        return _inputControl.Position != Vector2.zero;
    }

    private float ComputeAngle(Vector2 inputValue, bool isMouseOrbitalMove)
    {
        if (isMouseOrbitalMove)
        {
            // Maps mouse x linearly across the screen to -180..180; for example, x of 480 on a
            // 1920-wide screen gives -90. InverseLerp clamps positions beyond the screen edges.
            float percentage_x = Mathf.InverseLerp(0, Screen.width, inputValue.x);
            float new_angle_x = Mathf.Lerp(-180f, 180f, percentage_x);

            _angle = Mathf.SmoothDamp(
                _angle,
                new_angle_x,
                ref _mouseDampVelocity,
                _cameraSmoothTime,
                _mouseMaxDampVelocity
            );

        }
        else
        {
            // Stick straight sideways: x of 1 gives -90 degrees, -1 gives 90, avoiding a division
            // by zero below.
            if (inputValue.y == 0)
            {

            _angle = -90 * inputValue.x;
            }

            // Stick pulled back: the angle is measured from straight down, so (0,-1) gives 180 and
            // (0.5,-0.5) gives 180 minus -45, which is 225.
            if (inputValue.y < 0)
            {
            _angle = 180 - Mathf.Atan(inputValue.x / inputValue.y) * Constants.RadToDeg;
            }

            // Stick pushed forward: (0.5,0.5) gives -45, so stick right of forward turns the angle
            // negative, matching the sideways case.
            if (inputValue.y > 0)
            {
            _angle = -Mathf.Atan(inputValue.x / inputValue.y) * Constants.RadToDeg;
            }
        }

        return _angle;
    }

    /// <summary>
    /// Stores the x limits of the rear sector as cosines. With the default of 25 degrees, half is
    /// 12.5, LeftCosValue is cos(257.5°) ≈ -0.216 and RightCosValue is cos(-77.5°) ≈ 0.216, so
    /// stick x between about -0.216 and 0.216 counts.
    /// </summary>
    private struct RearViewBounds
    {
        public float LeftCosValue;
        public float RightCosValue;

        public RearViewBounds(float angle)
        {
            float angleRatio = angle / 2;

            float leftAngleInRad = (270 - angleRatio) * Common.Constants.DegToRad;
            float rightAngleInRad = (angleRatio - 90) * Common.Constants.DegToRad;

            LeftCosValue = Mathf.Cos(leftAngleInRad);
            RightCosValue = Mathf.Cos(rightAngleInRad);
        }
    }

    private bool IsInRearViewZone(Vector2 inputValue)
    {
        // Only x and the sign of y are tested, so any backward stick with x inside the bounds
        // counts, whatever its length.
        return inputValue.x <= _rearViewBounds.RightCosValue && inputValue.x >= _rearViewBounds.LeftCosValue && inputValue.y < 0;
    }

    private Vector3 ComputeDamping(float angle)
    {
        // Places the offset on a circle whose radius is the follow target's local z distance. With
        // Follow.localPosition.z at -5, the radius is 5: angle 0 gives x 0 and z 0, angle 90 gives
        // x 5 and z 5, and angle 180 gives x 0 and z 10.
        float zDampingValue = -_cinemachineVirtualCamera.Follow.localPosition.z;
        float angleInRadians = angle * Constants.DegToRad;

        float xDampingValue = Mathf.Sin(angleInRadians) * zDampingValue;
        zDampingValue = zDampingValue - zDampingValue * Mathf.Cos(angleInRadians);

        // Height starts from the initial offset and follows the target's tilt: each unit of x or z
        // away from the initial offset adds the y component of the target's right or forward axis.
        float yDampingValue = _initialFollowOffset.y + 
                                    (zDampingValue - _initialFollowOffset.z) * _cinemachineVirtualCamera.Follow.forward.y +
                                    (xDampingValue - _initialFollowOffset.x) * _cinemachineVirtualCamera.Follow.right.y;
        var newFollowOffset = new Vector3(xDampingValue, yDampingValue, zDampingValue);
        return newFollowOffset;
    }

    /// <summary>
    /// Editor gizmo: the red line shows forward, and the two yellow lines show the rear sector
    /// edges at 180 plus and minus half the stick angle around the up axis.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        var defaultColor = Gizmos.color;
        Gizmos.color = Color.red;
        Gizmos.DrawLine(transform.position, transform.position + transform.forward);

        Gizmos.color = Color.yellow;

        var rearViewAngle = Quaternion.AngleAxis(180 + _rearViewStickAngle / 2, Vector3.up) * transform.forward;
        Gizmos.DrawLine(transform.position, transform.position + rearViewAngle);
        rearViewAngle = Quaternion.AngleAxis(- _rearViewStickAngle / 2, Vector3.up) * transform.forward;
        Gizmos.DrawLine(transform.position, transform.position - rearViewAngle);

        Gizmos.color = defaultColor;
    }
}

}
