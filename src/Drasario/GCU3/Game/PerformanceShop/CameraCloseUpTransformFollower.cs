/*
 * Keeps this object on a followed transform, optionally matching its rotation, and aims close-up
 * cameras at that target. FollowTransform stores the target, snaps to it and points both cameras
 * at it, resetting them to the standard camera's local pose from Awake. LateUpdate tracks the
 * target until StopFollowingTransform or OnDestroy clears it. SetVistaMode chooses the active
 * camera, which CameraCloseUp returns.
 */
using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public sealed class CameraCloseUpTransformFollower : MonoBehaviour
    {
		[SerializeField] private CameraCloseUp _cameraCloseUp;
		[SerializeField] private CameraCloseUp _vistaCameraCloseUp;
		[SerializeField] private bool _followRotation;

		private Vector3 _initialCameraLocalPosition = Vector3.zero;
		private Quaternion _initialCameraLocalRotation = Quaternion.identity;

		private Transform _transformToFollow;

		private bool _isInVistaMode;

		public CameraCloseUp CameraCloseUp => _isInVistaMode ? _vistaCameraCloseUp : _cameraCloseUp;

		private void OnDestroy()
		{
			_transformToFollow = null;
		}

		private void Awake()
		{
			// Captured once so each FollowTransform call can return both cameras to this starting
			// local pose.
			_initialCameraLocalPosition = _cameraCloseUp.transform.localPosition;
			_initialCameraLocalRotation = _cameraCloseUp.transform.localRotation;
		}

		private void LateUpdate()
		{
			if (_transformToFollow == null)
				return;

			// LateUpdate runs after every Update, so the target has already moved this frame.
			transform.position = _transformToFollow.position;

			if (_followRotation)
				transform.rotation = _transformToFollow.rotation;
		}

		public void FollowTransform(Transform transformToFollow)
		{
			_transformToFollow = transformToFollow;
			transform.position = transformToFollow.position;

			_cameraCloseUp.LookAtTarget(transform, _cameraCloseUp.transform.position, 1f);

			_cameraCloseUp.Camera.LookAt = transformToFollow;
            _cameraCloseUp.transform.localPosition = _initialCameraLocalPosition;
            _cameraCloseUp.transform.localRotation = _initialCameraLocalRotation;

			if (_vistaCameraCloseUp != null)
			{
				// Uses the standard camera's position, reset just above, so both cameras start
				// from the same point.
				_vistaCameraCloseUp.LookAtTarget(transform, _cameraCloseUp.transform.position, 1f);

				_vistaCameraCloseUp.Camera.LookAt = transformToFollow;
                _vistaCameraCloseUp.transform.localPosition = _initialCameraLocalPosition;
                _vistaCameraCloseUp.transform.localRotation = _initialCameraLocalRotation;
            }
		}

		public void SetVistaMode(bool isVistaMode)
		{
			// Only one of the two camera objects stays active.
			_cameraCloseUp.gameObject.SetActive(!isVistaMode);
			_vistaCameraCloseUp.gameObject.SetActive(isVistaMode);
			_isInVistaMode = isVistaMode;
		}

		public void StopFollowingTransform()
		{
			_transformToFollow = null;
		}
	}
}
