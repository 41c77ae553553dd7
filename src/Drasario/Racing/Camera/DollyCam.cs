/*
 * Drives a Cinemachine dolly cart along a smooth path over a set duration and raises an event once
 * progress passes a trigger fraction. Setup can inject the path, cart and virtual camera.
 * Initialize then makes the camera follow the cart, switches the cart to normalized positions,
 * derives a per-second speed from the duration, and leaves the object reset and inactive. Enable
 * activates it. Each Update advances a linear 0-to-1 progress, shapes it through the easing curve
 * into the cart position, and fires DollyReachedEndEvent when progress reaches
 * _dollyTriggerPosition.
 */
using System;
using Cinemachine;
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Racing.Camera
{
    public class DollyCam : MonoBehaviour
    {
        public CinemachineDollyCart Cart => _cart;

        public float Duration => _duration;

        public Transform LookAt
        {
            get => _vCam.LookAt;
            set => _vCam.LookAt = value;
        }
        
        /// <summary>
        /// Removing the handler before adding it keeps each handler subscribed at most once, so a
        /// listener added twice is still called a single time.
        /// </summary>
        public event Action DollyReachedEndEvent
        {
            add
            {
                _dollyReachedTriggerEvent -= value;
                _dollyReachedTriggerEvent += value;
            }
            
            remove => _dollyReachedTriggerEvent -= value;
        }

        #region Private Serializable Variables

        [SerializeField] private CinemachineSmoothPath _path;
        [SerializeField] private CinemachineDollyCart _cart;
        [SerializeField] private CinemachineVirtualCamera _vCam;
        
        [SerializeField] private float _duration = -1;
        [SerializeField] private AnimationCurve _easing = AnimationCurve.EaseInOut(0, 0, 1, 1);
        /// <summary>
        /// Compared against linear progress before easing. With the default 0.8 and a 5 s duration,
        /// the event fires after about 4 s whatever shape the curve has.
        /// </summary>
        [SerializeField] private float _dollyTriggerPosition = 0.8f;

        #endregion
        
        #region Private Non-Serializable Variables

        /// <summary>
        /// _speed is progress per second, and _normalizedPosition is the un-eased progress, which
        /// restarts at 0 on each enable.
        /// </summary>
        private float _speed = 0;
        private float _normalizedPosition = 0;
        private GameObject _gameObject;
        private bool _triggerReached = false;
        private Action _dollyReachedTriggerEvent;

        #endregion
        
        #region Public Methods

        public void Setup(CinemachineSmoothPath path, CinemachineDollyCart cart, CinemachineVirtualCamera vCam, float duration)
        {
            _path = path;
            _cart = cart;
            _vCam = vCam;
            _duration = duration;
        }

        /// <summary>
        /// A positive argument overrides the serialized duration; otherwise _duration keeps the
        /// inspector or Setup value. For example, duration 4 gives _speed 0.25, so progress reaches
        /// 1 after four seconds. _gameObject is cached here, so Enable and Disable depend on this
        /// call having run first.
        /// </summary>
        public void Initialize(float duration = -1)
        {
            _gameObject = gameObject;
            
            if (_path.PathLength <= 0)
            {
                Drasario.Common.Logger.LogError(GetType().Name, "Unable to initialize DollyCam, path length is zero");
                Destroy(this);
            }
            
            _vCam.Follow = _cart.transform;
            
            // Normalized units make m_Position a 0..1 fraction of the path, which matches the
            // eased progress that Update writes.
            _cart.m_PositionUnits = CinemachinePathBase.PositionUnits.Normalized;
            _cart.m_Position = 0;
            _cart.m_Speed = 0;

            if (duration > 0)
            {
                _duration = duration;
            }

            _speed = 1 / _duration;
            
            Reset();
            Disable();
        }

        #endregion
        
        #region Unity Methods
        
        private void OnDestroy()
        {
            _gameObject = null;
        }

        /// <summary>
        /// Only the progress is restarted here; the trigger flag is cleared by Reset, which
        /// Initialize calls.
        /// </summary>
        public void OnEnable()
        {
            _normalizedPosition = 0;
            _cart.m_Position = 0;
        }

        public void Update()
        {
            if (_path.PathLength <= 0)
            {
                return;
            }
            
            // Progress grows linearly with frame time, and the easing curve alone decides where
            // the cart sits on the path.
            _normalizedPosition += _speed * Time.deltaTime;

            _cart.m_Position = _easing.Evaluate(_normalizedPosition);

            if (!_triggerReached && _normalizedPosition >= _dollyTriggerPosition)
            {
                _triggerReached = true;
                _dollyReachedTriggerEvent?.Invoke();
            }
        }

        private float GetNormalizedPosition()
        {
            var normalizedPosition = 0f;
            
            switch (_cart.m_PositionUnits)
            {
                case CinemachinePathBase.PositionUnits.Distance:
                    normalizedPosition = _cart.m_Position / _path.PathLength;
                    break;
                case CinemachinePathBase.PositionUnits.Normalized:
                    normalizedPosition = _cart.m_Position; 
                    break;
                case CinemachinePathBase.PositionUnits.PathUnits:
                    normalizedPosition = _cart.m_Position / _path.m_Waypoints.Length;
                    break;
            }

            return normalizedPosition;
        }
        
        #endregion
        
        #region Private Methods

        /// <summary>
        /// Puts the cart back at the start and re-arms the trigger so the event can fire again on
        /// the next run. The cart transform is moved straight to the first waypoint's position.
        /// </summary>
        public void Reset()
        {
            _cart.m_Position = 0;
            _cart.transform.localPosition = _path.m_Waypoints[0].position;
            _triggerReached = false;
        }

        public void Enable()
        {
            _gameObject.SetActive(true);
        }

        public void Disable()
        {
            _gameObject.SetActive(false);
        }
        
        #endregion
    }
}
