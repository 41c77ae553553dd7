/*
 * Watches the line from a target transform to the main camera each physics step and tells the
 * objects blocking that line when the camera starts and stops being behind them. A raycast from
 * the target toward the camera fills a fixed buffer of hits. Each buffer slot remembers the
 * handler and object id it saw on the last step. A new object in a slot gets OnCameraEntered, and
 * the handler it replaced, or the handler of a slot left without a hit, gets OnCameraExited.
 * Handlers are found with GetComponent on the hit collider's game object.
 */
using UnityEngine;
using Drasario.Game.Camera;

namespace Drasario.Racing.Camera
{
    public sealed class FreelookCameraCollisionComponent : MonoBehaviour
    {
        [SerializeField]
        private Transform _targetTransform;
        [SerializeField]
        private int _maxNumberOfRaycastHits = 3;

        private RaycastHit[] _raycastsArray;
        private IFreelookCameraCollisionHandler[] _activeHandlers;
        /// <summary>
        /// Cleared slots are set to int.MinValue.
        /// </summary>
        private int[] _collidedObjectIds;

        private UnityEngine.Camera _mainCinemachineCamera;
        private CameraManager _cameraManager;

        private IFreelookCameraCollisionHandler _handler;

        private void Start()
        {
            _raycastsArray = new RaycastHit[_maxNumberOfRaycastHits];
            _activeHandlers = new IFreelookCameraCollisionHandler[_maxNumberOfRaycastHits];
            _collidedObjectIds = new int[_maxNumberOfRaycastHits];
            _mainCinemachineCamera = CameraManager.Instance.GetMainFrame().Camera;
            _cameraManager = CameraManager.Instance;
        }

        private void OnDestroy()
        {
            _mainCinemachineCamera = null;
            _raycastsArray = null;
            _activeHandlers = null;
            _collidedObjectIds = null;
            _cameraManager = null;
            _handler = null;
        }

        private void OnDisable()
        {
            if (_activeHandlers == null)
            {
                return;
            }
            // Exits every handler still held, so no object stays in its entered state while this
            // component is disabled.
            for (int i = 0; i < _maxNumberOfRaycastHits; i++)
            {
                if (_activeHandlers[i] != null)
                {
                    _activeHandlers[i].OnCameraExited();
                }
                _activeHandlers[i] = null;
                _collidedObjectIds[i] = int.MinValue;
            }
        }

        private void FixedUpdate()
        {
            // No raycast runs while the camera object is inactive, and the slots keep their
            // handlers until an active step or OnDisable.
            if (!_mainCinemachineCamera.gameObject.activeInHierarchy)
            {
                return;
            }
            Vector3 origin = _targetTransform.position;
            Vector3 direction = _mainCinemachineCamera.transform.position - origin;

            // The ray is only as long as the distance to the camera, so it hits only objects
            // between target and camera. QueryTriggerInteraction.Collide makes trigger colliders
            // count as well.
            int hitCount = UnityEngine.Physics.RaycastNonAlloc(new Ray(origin, direction.normalized), _raycastsArray, direction.magnitude, UnityEngine.Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide);
            for (int i = 0; i < hitCount; ++i)
            {
                _handler = _activeHandlers[i];
                if (_activeHandlers[i] != null)
                {
                    // Matching is by slot index: when slot i now holds a different object, the old
                    // handler is exited before the new one, if there is one, is entered.
                    if (_raycastsArray[i].collider.gameObject.GetInstanceID() != _activeHandlers[i].gameObject.GetInstanceID())
                    {
                        _activeHandlers[i].OnCameraExited();
                        _handler = _raycastsArray[i].collider.gameObject.GetComponent<IFreelookCameraCollisionHandler>();
                        _collidedObjectIds[i] = _raycastsArray[i].collider.gameObject.GetInstanceID();
                        if (_handler != null)
                        {
                            _handler.OnCameraEntered();
                        }
                    }
                }
                else
                {
                    // A slot whose recorded object has no handler is skipped for as long as that
                    // same object stays in it.
                    if (_raycastsArray[i].collider.gameObject.GetInstanceID() == _collidedObjectIds[i])
                    {
                        continue;
                    }
                    _handler = _raycastsArray[i].collider.gameObject.GetComponent<IFreelookCameraCollisionHandler>();
                    if (_handler != null)
                    {
                        _handler.OnCameraEntered();
                    }
                }
                _activeHandlers[i] = _handler;
            }
            // Slots past this step's hit count are emptied and their handlers exited; with a
            // buffer of 3 and one hit, slots 1 and 2 are cleared.
            for (int i = hitCount; i < _maxNumberOfRaycastHits; ++i)
            {
                if (_activeHandlers[i] != null)
                {
                    _activeHandlers[i].OnCameraExited();
                }
                _activeHandlers[i] = null;
                _collidedObjectIds[i] = int.MinValue;
            }
        }
    }
}
