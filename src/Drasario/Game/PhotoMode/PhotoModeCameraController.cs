/*
 * Moves the photo mode camera rig from one-frame commands. Other code sets CameraDirection,
 * CameraRotation and CameraRollCoefficient. Update consumes them and resets them to zero, so
 * callers must supply them again every frame. In free mode this transform turns with mouse drags
 * made between StartRotatingCamera and EndRotatingCamera, and it moves in its own local axes. In
 * orbital mode only _targetPoint moves, aligned to the main camera. The Cinemachine free-look axes
 * are frozen in Awake and respond only while a rotation is active.
 */
using Cinemachine;
using Drasario.Game.Camera;
using UnityEngine;

namespace Drasario.Game.PhotoMode
{
    public class PhotoModeCameraController : MonoBehaviour
    {
        [SerializeField] private float _speed = 15.0f;
        [SerializeField] private float _cameraSensitivity = 0.15f;
        [SerializeField] private float _cameraRollSpeed = 10.0f;

        [SerializeField] private PhotoModeScreenshotTaker _screenshotTaker;
        
        [SerializeField] private Transform _targetPoint;
        [SerializeField] private CinemachineVirtualCamera _virtualCamera;
        [SerializeField] private CinemachineFreeLook _freeLookCamera;

        private UnityEngine.Camera _mainCamera;
        
        private Transform _mainCameraTransform;
        private Transform _transform;
        private Vector3 _lastMousePos = Vector3.zero;
        private Vector3 _cameraDirection = Vector3.zero;
        private Vector2 _cameraRotation = Vector2.zero;
        private bool _rotateCamera;
        private bool _isOrbitalMode;
        private float _cameraRollCoefficient = 0.0f;
        private float _yMaxSpeedFreeLookCamera;
        private float _xMaxSpeedFreeLookCamera;

        private float _turnSmoothVelocity;

        public PhotoModeScreenshotTaker ScreenshotTaker => _screenshotTaker;

        public Transform TargetPoint
        {
            get => _targetPoint;
            set => _targetPoint = value;
        }

        public UnityEngine.Camera MainCamera => _mainCamera;

        public Vector3 CameraDirection
        {
            get => _cameraDirection;
            set => _cameraDirection = value;
        }

        public Vector2 CameraRotation
        {
            get => _cameraRotation;
            set => _cameraRotation = value;
        }

        public float CameraRollCoefficient
        {
            get => _cameraRollCoefficient;
            set => _cameraRollCoefficient = value;
        }

        public float FieldOfView
        {
            get => _virtualCamera.m_Lens.FieldOfView;
            set => _virtualCamera.m_Lens.FieldOfView = value;
        }

        public CinemachineVirtualCamera VirtualCamera
        {
            get => _virtualCamera;
            set => _virtualCamera = value;
        }

        public CinemachineFreeLook FreeLookCamera
        {
            get => _freeLookCamera;
            set => _freeLookCamera = value;
        }

        public bool IsOrbitalMode
        {
            get => _isOrbitalMode;
            set => _isOrbitalMode = value;
        }

        private void Awake()
        {
            _transform = transform;
            
            // Falls back to any Camera found in the scene when the main frame reports no camera.
            _mainCamera = Drasario.Game.Camera.CameraManager.Instance.GetMainFrame().Camera;
            if (_mainCamera == null)
            {
                _mainCamera = FindObjectOfType<UnityEngine.Camera>();
            }
            _mainCameraTransform = _mainCamera.transform;
            // The screenshot taker renders from the same camera that this rig drives.
            _screenshotTaker.Camera = _mainCamera;
            
            // Stores the free-look axis speeds set in the inspector, then zeroes them so the orbit
            // ignores input until StartRotatingCamera restores them.
            _yMaxSpeedFreeLookCamera = _freeLookCamera.m_YAxis.m_MaxSpeed;
            _xMaxSpeedFreeLookCamera = _freeLookCamera.m_XAxis.m_MaxSpeed;
            _freeLookCamera.m_YAxis.m_MaxSpeed = 0.0f;
            _freeLookCamera.m_XAxis.m_MaxSpeed = 0.0f;
        }

        private void Update()
        {
            if (_isOrbitalMode)
            {
                UpdateOrbital();
            }
            else
            {
                UpdateFreeRotation();
                UpdateFreeTranslation();
            }
        }

        private void UpdateFreeRotation()
        {
            if (_rotateCamera)
            {
                // The mouse delta since the last frame is scaled to degrees. For example, a move
                // of 20 px right and 10 px up at sensitivity 0.15 gives (3, 1.5): yaw rises by 3
                // and pitch (x) drops by 1.5.
                Vector3 deltaMousePos = (Input.mousePosition - _lastMousePos) * _cameraSensitivity;

                _transform.eulerAngles = new Vector3(_transform.eulerAngles.x - deltaMousePos.y,
                    _transform.eulerAngles.y + deltaMousePos.x, _transform.eulerAngles.z);
            }
            // Tracked every frame, even when not rotating, so the next drag starts from the
            // current position rather than a stale one.
            _lastMousePos = Input.mousePosition;
            // CameraRotation is applied as a fixed step per frame, without Time.deltaTime, unlike
            // roll below.
            _transform.eulerAngles = new Vector3(_transform.eulerAngles.x - _cameraRotation.y,
                _transform.eulerAngles.y + _cameraRotation.x, _transform.eulerAngles.z);
            
            // Roll is scaled by time. A coefficient of 1 at roll speed 10 turns 10 degrees per
            // second, about 0.17 degrees per frame at 60 fps.
            _transform.eulerAngles = new Vector3(_transform.eulerAngles.x, _transform.eulerAngles.y, _transform.eulerAngles.z + _cameraRollCoefficient * _cameraRollSpeed * Time.deltaTime);
            
            // The inputs are cleared so each value acts for one frame only.
            _cameraRollCoefficient = 0.0f;
            _cameraRotation = Vector2.zero;
        }

        private void UpdateFreeTranslation()
        {
            // Normalizing makes speed independent of input size, and a zero direction stays zero,
            // so there is no movement. At speed 15 and 60 fps the rig moves 0.25 units per frame
            // along its local axes.
            Vector3 delta = Vector3.Normalize(_cameraDirection) * _speed * Time.deltaTime;
            _transform.Translate(delta);
            _cameraDirection = Vector3.zero;
        }

        private void UpdateOrbital()
        {
            // Matching the camera rotation makes the direction input relative to the current view
            // when the orbit target moves.
            _targetPoint.rotation = _mainCameraTransform.rotation;
            
            Vector3 delta = Vector3.Normalize(_cameraDirection) * _speed * Time.deltaTime;
            _targetPoint.Translate(delta);
            _cameraDirection = Vector3.zero;
        }

        public void StartRotatingCamera()
        {
            _rotateCamera = true;
            // Resetting the last position here stops the first rotating frame from using a delta
            // collected before the press.
            _lastMousePos = Input.mousePosition;
            _freeLookCamera.m_YAxis.m_MaxSpeed = _yMaxSpeedFreeLookCamera;
            _freeLookCamera.m_XAxis.m_MaxSpeed = _xMaxSpeedFreeLookCamera;
        }

        public void EndRotatingCamera()
        {
            _rotateCamera = false;
            _freeLookCamera.m_YAxis.m_MaxSpeed = 0.0f;
            _freeLookCamera.m_XAxis.m_MaxSpeed = 0.0f;
        }

        private void OnDrawGizmos()
        {
            // In the editor, draws the orbit target only in orbital mode, where it is the point
            // being moved.
            if (_isOrbitalMode)
            {
                Gizmos.color = Color.red;
                Gizmos.DrawSphere(_targetPoint.position, 0.4f);
            }
        }
    }
}
