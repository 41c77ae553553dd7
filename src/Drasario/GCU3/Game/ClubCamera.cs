/*
 * Moves a scene camera rig over the club. Callers feed it rotation, altitude and planar movement,
 * and an optional UI drag handler routes left drags to movement and right drags to rotation. Every
 * motion entry point returns early while the motion preventer holds any key. Keys are added while
 * the game is paused, during camera blends and while the Cinemachine virtual camera follows a
 * target. Each motion sets a flag so the next LateUpdate refreshes the cursor's selection. When
 * motion is allowed, LateUpdate also derives pitch from altitude (unless FPS rotation is on) and
 * pulls the position inside an optional confinement collider.
 */
using Cinemachine;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Game;
using Drasario.Game.Camera;
using Drasario.GCU3.Tools;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Drasario.GCU3.Game
{
    public sealed class ClubCamera : MonoBehaviour, IPausable
    {
        [SerializeField] private float _rotationSpeed = default;
        /// <summary>
        /// Pitch in degrees is linearly interpolated between these two values as altitude goes from
        /// _lowestAltitude to _maxAltitude; see GetPitchForAltitude.
        /// </summary>
        [SerializeField] private int _pitchAtHighestAltitude = default;
        [SerializeField] private int _pitchAtLowestAltitude = default;
        [SerializeField] private int _maxAltitude = default;
        [SerializeField] private int _lowestAltitude = default;
        [SerializeField] private float _elevationSpeed = default;
        [SerializeField] private float _movementSpeed = default;
        [SerializeField] private ICursor _cursor = default;
        [SerializeField] private bool _fpsRotation = default;
        /// <summary>
        /// Margin in degrees kept away from straight up and straight down when FPS rotation pitches
        /// the camera; see Rotate.
        /// </summary>
        [SerializeField, Range(10, 50)] private int _verticalClampAngle = 25;
        [SerializeField] private CinemachineVirtualCamera _vCam = default;
        /// <summary>
        /// When true, each blend of the main camera frame blocks motion until the blend finishes.
        /// </summary>
        [SerializeField] private bool _preventMotionDuringBlends = true;

        [Header("UI Drag settings")]
        [SerializeField] private float _dragMoveSensitivity = 0.03f;
        [SerializeField] private float _dragRotationSensitivity = 0.05f;
        private UIDragHandler _UIDragHandler;

        public UnityEngine.Camera Camera
        {
            get
            {
                // Looked up lazily from the camera manager's main frame and then cached; OnDestroy
                // clears the cache.
                if (_selfCamera == null)
                {
                    _selfCamera = BaseSceneSingleton<CameraManager>.Instance.GetMainFrame().Camera;
                }
                return _selfCamera;
            }
        }

        public ICursor Cursor => _cursor;
        public UIDragHandler UIDragHandler
        {
            get => _UIDragHandler;
            set
            {
                // Assigning the handler already held does nothing, so this setter never subscribes
                // OnDragProcessed twice to the same handler.
                if (_UIDragHandler == value)
                {
                    return;
                }

                if (_UIDragHandler != null)
                {
                    _UIDragHandler.OnDragProcessed -= OnDragProcessed;
                }

                if (value != null)
                {
                    value.OnDragProcessed += OnDragProcessed;
                }

                _UIDragHandler = value;
            }
        }

        private Collider _confinmentCollider;
        /// <summary>
        /// Set of keys that each block motion; the camera moves only while it is empty. Keys used
        /// here are the pause manager, the camera manager and the virtual camera, plus any object
        /// callers pass in.
        /// </summary>
        private Preventer<object> _motionPreventer;
        private UnityEngine.Camera _selfCamera;
        /// <summary>
        /// Set by every motion method and consumed by LateUpdate, which refreshes the cursor
        /// selection once and clears it.
        /// </summary>
        private bool _cameraUpdated = false;
        private bool _paused = false;

        private void OnDestroy()
        {
            _selfCamera = null;
            _confinmentCollider = null;

            if (_motionPreventer != null)
            {
                _motionPreventer.Delete();
                _motionPreventer = null;
            }

            // The camera manager may already be gone during teardown, so the blend events are only
            // unsubscribed while it still exists.
            if(BaseSceneSingleton<CameraManager>.HasInstance)
            {
                BaseSceneSingleton<CameraManager>.Instance.GetMainFrame().CameraBlendingStartedEvent -= OnCameraBlendStart;
                BaseSceneSingleton<CameraManager>.Instance.GetMainFrame().CameraBlendingFinishedEvent -= OnCameraBlendFinish;
            }
            // Assigning through the setter unsubscribes OnDragProcessed from the current handler.
            UIDragHandler = null;
        }

        private void Start()
        {
            TrueSingleton<PauseManager>.Instance.RegisterPausable(this);
            // AddMotionPreventer also creates the preventer on demand, so keys added before Start
            // are kept.
            if (_motionPreventer == null)
            {
                _motionPreventer = new Preventer<object>();
            }


            BaseSceneSingleton<CameraManager>.Instance.GetMainFrame().CameraBlendingStartedEvent += OnCameraBlendStart;
            BaseSceneSingleton<CameraManager>.Instance.GetMainFrame().CameraBlendingFinishedEvent += OnCameraBlendFinish;

        }

        private void LateUpdate()
        {
            // Placed before the preventer check, so the selection refresh still runs for a motion
            // made in a frame where motion is then blocked.
            if (_cameraUpdated)
            {
                _cursor.UpdateSelection();
                _cameraUpdated = false;
            }

            if (!_motionPreventer.IsEmpty())
            {
                return;
            }

            // In FPS mode, pitch comes from Rotate, so the altitude-driven pitch is skipped.
            if (!_fpsRotation)
            {
                AdjustPitch();
            }
            ConfineCameraPosition();
        }

        public void SetConfinmentCollider(Collider collider)
        {
            _confinmentCollider = collider;
        }


        public void Rotate(Vector2 rotation)
        {
            if (rotation == Vector2.zero)
            {
                return;
            }

            if (!_motionPreventer.IsEmpty())
            {
                return;
            }

            if (_fpsRotation)
            {
                Vector3 rot = new Vector3(-rotation.y, 0f, 0f) * _rotationSpeed * Time.deltaTime;
                transform.localEulerAngles += rot;

                // Avoid flipping to upside down
                float yClamp = transform.localEulerAngles.x;
                // Unity reports the x angle within 0–360, so with a clamp of 25 any pitch from 65
                // to 295, meaning more than 65 degrees up or down, is undone by subtracting the
                // same step.
                if (yClamp >= 90 - _verticalClampAngle && yClamp <= 270 + _verticalClampAngle)
                {
                    transform.localEulerAngles -= rot;
                }
            }

            // Yaw is applied in both modes, after the pitch step.
            transform.localEulerAngles += new Vector3(0, rotation.x, 0) * _rotationSpeed * Time.deltaTime;
            _cameraUpdated = true;
        }

        public void UpdateAltitude(float value)
        {
            if (!_motionPreventer.IsEmpty())
            {
                return;
            }
    
            float newYPos = transform.position.y + value * _elevationSpeed * Time.deltaTime;
    
            // The clamp uses the same range that GetRatioFromAltitude maps to 0..1, as do Elevate
            // and Descend.
            newYPos = Mathf.Clamp(newYPos, _lowestAltitude, _maxAltitude);
            transform.position = new Vector3(transform.position.x, newYPos, transform.position.z);
            _cameraUpdated = true;
        }

        public void Elevate()
        {
            if (!_motionPreventer.IsEmpty())
            {
                return;
            }

            // Climbs at the fixed elevation speed, the same as UpdateAltitude(1); Descend mirrors
            // it with UpdateAltitude(-1).
            float newYPos = transform.position.y + _elevationSpeed * Time.deltaTime;

            newYPos = Mathf.Clamp(newYPos, _lowestAltitude, _maxAltitude);
            transform.position = new Vector3(transform.position.x, newYPos, transform.position.z);
            _cameraUpdated = true;
        }

        public void Descend()
        {
            if (!_motionPreventer.IsEmpty())
            {
                return;
            }

            float newYPos = transform.position.y - _elevationSpeed * Time.deltaTime;

            newYPos = Mathf.Clamp(newYPos, _lowestAltitude, _maxAltitude);

            transform.position = new Vector3(transform.position.x, newYPos, transform.position.z);
            _cameraUpdated = true;
        }

        public void PointerMove(Vector2 pointerDelta)
        {
            Move(pointerDelta * _dragMoveSensitivity);
        }

        public void PointerRotate(Vector2 pointerDelta)
        {
            Rotate(pointerDelta * _dragRotationSensitivity);
        }

        public void Move(Vector2 movementDir)
        {
            if (!_motionPreventer.IsEmpty())
            {
                return;
            }

            if (movementDir == Vector2.zero)
            {
                return;
            }

            Vector3 offsetXAxis = transform.right * movementDir.x;
            Vector3 offsetZAxis = transform.forward * movementDir.y;

            Vector3 movement = (offsetXAxis + offsetZAxis) * _movementSpeed * Time.deltaTime;
            // Zeroing y keeps a pitched forward vector from changing altitude, so moves stay
            // horizontal.
            movement.y = 0;
            transform.localPosition += movement;
            _cameraUpdated = true;
        }

        #region Motion Preventer
        public void AddMotionPreventer(object preventer)
        {
            if (_motionPreventer == null)
            {
                _motionPreventer = new Preventer<object>();
            }
            _motionPreventer.Add(preventer);
        }

        public void RemoveMotionPreventer(object preventer)
        {
            _motionPreventer.Remove(preventer);
        }
        #endregion

        #region Cinemachine stuff
        public void StartFollowTarget(Transform targetTransform)
        {
            // The virtual camera itself is the key, so manual motion stays blocked until
            // StopFollowTarget removes it; removing it first means the add starts with no entry
            // for that key.
            this.RemoveMotionPreventer(_vCam);
            this.AddMotionPreventer(_vCam);

            _vCam.Follow = targetTransform;
            CinemachineTransposer transposer = _vCam.AddCinemachineComponent<CinemachineTransposer>();

            // The follow offset is the camera's current offset from the target, so following
            // starts without a jump.
            Vector3 diff = transform.position - targetTransform.position;
            transposer.m_FollowOffset = diff;
        }

        public void StopFollowTarget()
        {
            _vCam.Follow = null;
            _vCam.LookAt = null;

            // Removes the transposer added by StartFollowTarget along with any hard look-at
            // component on the virtual camera.
            _vCam.DestroyCinemachineComponent<CinemachineHardLookAt>();
            _vCam.DestroyCinemachineComponent<CinemachineTransposer>();

            this.RemoveMotionPreventer(_vCam);
        }


        public void MoveToLookAtTarget(Vector3 targetPostion)
        {
            // Slides the camera back along its forward axis so that its view ray hits the target:
            // with camera y 10, target y 0 and forward y -0.5, the factor is 20, putting the
            // camera 20 forward-lengths behind the target at height 10.
            Vector3 newLocation = targetPostion - transform.forward * ((targetPostion.y - transform.position.y) / transform.forward.y);
            newLocation.y = transform.position.y;

            transform.position = newLocation;
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Calculates the best pitch relative to the current altitude
        /// </summary>
        private void AdjustPitch()
        {
            float adjustedPitch = GetPitchForAltitude(transform.position.y);
            // Rounded to tenths of a degree: 40.37 becomes 403.7, rounds to 404, and scales back
            // to 40.4.
            adjustedPitch = Mathf.Round(adjustedPitch * 10);
            adjustedPitch *= 0.1f;
            // Only the world x angle is replaced; yaw and roll are kept.
            transform.eulerAngles = new Vector3(adjustedPitch, transform.eulerAngles.y, transform.eulerAngles.z);
        }

        private void ConfineCameraPosition()
        {
            if (_confinmentCollider)
            {
                // Only x and z are taken from the closest point, so altitude stays under the
                // altitude clamp alone.
                Vector3 pos = GetClosestPointInsideCollider(_confinmentCollider, transform.position);
                transform.position = new Vector3(pos.x, transform.position.y, pos.z);
            }
        }

        private Vector3 GetClosestPointInsideCollider(Collider coll, Vector3 point)
        {
            // Check if the collider is a mesh collider.
            if (coll is MeshCollider meshCollider)
            {
                // Collider.ClosestPoint only supports convex mesh colliders, so mesh colliders go
                // through FindClosestPoint instead.
                return meshCollider.FindClosestPoint(point);
            }
            else
            {
                return coll.ClosestPoint(point);
            }
        }



        private float GetPitchForAltitude(float altitude)
        {

            float ratio = GetRatioFromAltitude(altitude);
            // With altitudes from 5 to 55 and pitches from 20 to 60, altitude 30 gives a ratio of
            // 0.5 and a pitch of 40; altitudes outside the range give ratio 0 or 1.
            return Mathf.Lerp(_pitchAtLowestAltitude, _pitchAtHighestAltitude, ratio);

        }
        private float GetRatioFromAltitude(float currentAltitude)
        {
            return Mathf.InverseLerp(_lowestAltitude, _maxAltitude, currentAltitude);
        }

        public void OnGamePaused()
        {
            // The pause manager instance is the key, and OnGameResumed removes that same key.
            AddMotionPreventer(PauseManager.Instance);
            _paused = true;
        }

        public void OnGameResumed()
        {
            RemoveMotionPreventer(PauseManager.Instance);
            _paused = false;
        }


        private void OnCameraBlendStart()
        {
            if (_preventMotionDuringBlends)
            {
                // The key is only added when blends should block motion, while OnCameraBlendFinish
                // removes it in every case.
                AddMotionPreventer(CameraManager.Instance);
            }
        }
        private void OnCameraBlendFinish()
        {
            RemoveMotionPreventer(CameraManager.Instance);
        }

        private void OnDragProcessed(PointerEventData pointerEventData)
        {
            if (pointerEventData.button == PointerEventData.InputButton.Left)
            {
                Vector2 pointerDelta = pointerEventData.delta;
                // Left drags move opposite to the pointer delta, scaled by _dragMoveSensitivity;
                // unlike PointerMove, the delta is negated here.
                Vector2 moveDelta = -pointerDelta * _dragMoveSensitivity;
                Move(moveDelta);
            }

            if (pointerEventData.button == PointerEventData.InputButton.Right)
            {
                // Right drags rotate through PointerRotate, which applies
                // _dragRotationSensitivity.
                this.PointerRotate(pointerEventData.delta);
            }
        }
        #endregion
    }
}
