/*
 * Handles touch dragging for a camera placed by a distance value, keeping a velocity that is
 * smoothed while touching and decays after release. OnTouch records the touch phase and
 * accumulates motion. LateUpdate consumes those each frame to update the velocity and, when a
 * nonzero step results, calls PutAtSplinePosition with the current position plus that step.
 * Pausing, driven by PauseManager registration and the game manager's paused state, unhooks the
 * touch event and halts motion until resume. Awake picks the starting point: a position stored
 * earlier by PutClosestTo if there is one, otherwise InitialPosition.
 */
using Drasario.Core.Inputs;
using Drasario.Core.Game;
using UnityEngine;
using UnityEngine.Serialization;
using Drasario.Common;

[RequireComponent(typeof(Camera))]
public class CameraSpline : MonoBehaviour, IPausable
{
	[SerializeField][HideInInspector] private float _initialPosition;
	[SerializeField][HideInInspector] private float _touchSensitivity = 2.0f;
	[SerializeField][HideInInspector] private float _inertiaDurationOnRelease = 0.2f;
	[SerializeField][HideInInspector] private float _inertiaSpeedBuildDuration = 0.05f;

	[SerializeField][HideInInspector] private Vector3 _localPositionOffset = Vector3.zero;
	// Euler angles are serialized so we can have a small preview to see the offset when we are at the center of the road.
	[SerializeField][HideInInspector] private Vector3 _localEulerAngles = Vector3.zero;

	/// <summary>
	/// Infinity in every component means no request. Its sqrMagnitude is infinite, so Awake's test
	/// passes only after PutClosestTo stores a point. A point so large that its squared length
	/// overflows to infinity also counts as no request.
	/// </summary>
	private Vector3 _userRequestedPosition = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
	private Matrix4x4 _offsetLocalTransform;

	private bool _paused;

	public float InitialPosition { get { return _initialPosition; } set { _initialPosition = value; } }
	[FieldTooltip("For a whole screen touch motion, the camera will move of that distance in meters.")]
	public float TouchSensitivity { get { return _touchSensitivity; } set { _touchSensitivity = value; } }
	public float InertiaDurationOnRelease { get { return _inertiaDurationOnRelease; } set { _inertiaDurationOnRelease = value; } }
	public float InertiaSpeedBuildDuration { get { return _inertiaSpeedBuildDuration; } set { _inertiaSpeedBuildDuration = value; } }
	public Vector3 LocalPositionOffset { get { return _localPositionOffset; } set { _localPositionOffset = value; } }
	public Vector3 LocalEulerAngles { get { return _localEulerAngles; } set { _localEulerAngles = value; } }

	private float _currentPosition;
	private float _linearTime;
	private bool _touching;
	private Vector2 _touchMotion = Vector2.zero;
	private Vector2 _screenInvRatio = Vector2.zero;

	private bool _inertia;
	private float _timeStatic;
	private float _currentVelocity;
	private float _currentInertiaVelocity;

	[HideInInspector] public float Distance { get { return _currentPosition; } }

	void Awake()
	{
		// The matrix is built once in Awake, so later changes to LocalPositionOffset or
		// LocalEulerAngles are not reflected in it.
		_offsetLocalTransform = Matrix4x4.TRS(LocalPositionOffset, Quaternion.Euler(LocalEulerAngles), Vector3.one);

		// We need the screen resolution to have a ratio screen coordinates / screen size.
		_screenInvRatio.x = 1.0f / Screen.width;
		_screenInvRatio.y = 1.0f / Screen.width;

		if (_userRequestedPosition.sqrMagnitude < float.PositiveInfinity)
		{
			PutClosestTo(_userRequestedPosition);
			// Resets to the sentinel so a stored request is consumed only once.
			_userRequestedPosition = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
		}
		else
		{
			PutAtSplinePosition(_initialPosition);
		}
	}

	protected void Start()
	{
		TrueSingleton<PauseManager>.Instance.RegisterPausable(this);
	}

	protected void OnDestroy()
	{
		TrueSingleton<PauseManager>.Instance.UnregisterPausable(this);
	}

	void OnEnable()
	{
		TouchDeviceInputManager.Instance.TouchEvent += OnTouch;
		// If the component is enabled while the game is already paused, it enters its paused state
		// right away, which removes the handler it just added.
		if (IGameManager.Instance.IsPaused()) { OnGamePaused(); }
	}

	void OnDisable()
	{
		// Resuming first re-adds OnTouch, so the removal on the next line leaves no handler
		// registered. It also clears _paused.
		if (_paused) { OnGameResumed(); }
		TouchDeviceInputManager.Instance.TouchEvent -= OnTouch;
		_inertia = false;
	}

	public void OnGamePaused()
	{
		// By removing the TouchEvent callback, it prevents from resetting the inertia and stopping the movement.
		TouchDeviceInputManager.Instance.TouchEvent -= OnTouch;
		_touching = false;
		_paused = true;
		// Passing false zeroes the velocity, so no inertia carries on after resume.
		StopMove(false);
	}

	public void OnGameResumed()
	{
		TouchDeviceInputManager.Instance.TouchEvent += OnTouch;
		_paused = false;
	}

	void LateUpdate()
	{
		if (_paused) { return; }

		float splineMotion = 0;
		if (_touching)
		{
			if (_touchMotion != Vector2.zero)
			{
				_timeStatic = 0.0f;

				Vector2 move = _touchMotion.Multiply(_screenInvRatio) * TouchSensitivity;
				transform.TransformVector(move);

				_currentVelocity = Mathf.SmoothDamp(_currentVelocity, splineMotion / Time.deltaTime, ref _currentInertiaVelocity, InertiaSpeedBuildDuration);

				_touchMotion = Vector2.zero;
			}
			else
			{
				_timeStatic += Time.deltaTime;
				if (Mathf.Abs(_currentVelocity) > float.Epsilon) // With this method the inertia is not smoothDamped, it can also just linearly get going to 0.
				{
					// While a finger rests without moving, _timeStatic grows and the Lerp factor
					// rises toward 1. For example, with InertiaDurationOnRelease at 0.2 and 0.1
					// resting so far, that frame keeps half the velocity. Once the resting time
					// reaches 0.2, the velocity is set to zero.
					_currentVelocity = Mathf.Lerp(_currentVelocity, 0.0f, _timeStatic / InertiaDurationOnRelease);
				}
			}
		}
		else
		{
			if (_inertia)
			{
				_currentVelocity = Mathf.SmoothDamp(_currentVelocity, 0.0f, ref _currentInertiaVelocity, InertiaDurationOnRelease);
				// Inertia ends once the damped velocity falls to float.Epsilon or below. Until
				// then, each frame's step is the velocity times deltaTime.
				if (Mathf.Abs(_currentVelocity) <= float.Epsilon) { _inertia = false; }
				else { splineMotion = _currentVelocity * Time.deltaTime; }
			}
		}

		if (Mathf.Abs(splineMotion) > float.Epsilon) { PutAtSplinePosition(_currentPosition + splineMotion); }
	}

	public void PutClosestTo(Vector3 position)
	{
		_userRequestedPosition = position;
	}

	void PutAtSplinePosition(float position)
	{
	}

	/// <summary>
	/// With keepInertia true, _currentVelocity is kept so LateUpdate can damp it after release. The
	/// SmoothDamp helper state is reset in either case, so damping starts fresh.
	/// </summary>
	private void StopMove(bool keepInertia)
	{
		_touching = false;
		_inertia = keepInertia;
		_touchMotion = Vector2.zero;
		_currentInertiaVelocity = 0.0f;
		if (!keepInertia) { _currentVelocity = 0.0f; }
	}

	void OnTouch(Vector2 touchPosition, Vector2 touchMotion, TouchPhase touchPhase)
	{
		// Began cancels inertia, so a new touch halts any coasting motion. Phases that IsOver
		// reports as finished start inertia. Every other phase adds its motion to the frame total,
		// which LateUpdate clears after using it.
		if (touchPhase == TouchPhase.Began)
		{
			_touching = true;
			_inertia = false;
		}
		else if (touchPhase.IsOver())
		{
			StopMove(keepInertia: true);
		}
		else
		{
			_touchMotion += touchMotion;
		}
	}
}
