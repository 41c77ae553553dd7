/*
 * Plays a track preview as a sequence of dolly cameras while their look-at point eases from a
 * start transform toward an end transform. When the frame enables the module, it turns on the
 * Cinemachine brain and starts the sequence at the first dolly. Each dolly that reaches its end
 * triggers a cross-fade, and the switch to the next dolly happens at the fade midpoint, or at once
 * without a fader. Update spreads the look-at movement over the summed duration of all dollies,
 * and it runs only after InitializeDollyLookAt has supplied both transforms. Wrapping back to the
 * first dolly raises CameraLoopSequenceRestarted.
 */
using System.Collections.Generic;
using UnityEngine;
using Cinemachine;
using Drasario.CoreUI.Fader;
using Drasario.Common;
using Drasario.Common.Tools;
using Drasario.Game.Camera;

namespace Drasario.Racing.Camera
{
    public class TrackPreviewCameraRig : ICameraModule
    {
        [Header("Settings")]
        [SerializeField]
        private CinemachineBlendDefinition.Style _transitionStyle = CinemachineBlendDefinition.Style.Cut;

        [Header("Rig")]
        [SerializeField]
        private bool _isLooping = true;

        [SerializeField]
        private Vector3 _offsetEndLookAt = Vector3.zero;
        [SerializeField, AnimationCurveBuilder]
        private AnimationCurve _easingBetweenStartAndCompleteLookAt = AnimationCurve.EaseInOut(0.0f, 0.0f, 1.0f, 1.0f);

        [Header("Dollies")]
        [SerializeField]
        private GameObject _dolliesRoot = null;
        [SerializeField]
        private List<DollyCam> _dollyCams = null;

        [Header("Fader")]
        [SerializeField]
        private CanvasFader _fader = null;
        [SerializeField]
        private float _crossFadeDuration = 0.5f;

        private CameraManagerFrame _frame;
        private DollyCam _currentDollyCam = null;
        private int _currentDollyCamIndex;
        /// <summary>
        /// Normalized progress along the look-at easing; it resets to 0 when the sequence starts or
        /// wraps back to dolly 0.
        /// </summary>
        private float _rigTravelTime;
        /// <summary>
        /// Sum of every dolly's Duration, used to turn elapsed time into 0..1 progress of the
        /// look-at easing.
        /// </summary>
        private float _totalRigDuration;
        private Transform _startLookAt;
        private Transform _endLookAt;

        private System.Action _cameraLoopSequenceRestartedEvent;
        public event System.Action CameraLoopSequenceRestarted
        {
            add
            {
                // Remove-then-add keeps each handler subscribed at most once.
                _cameraLoopSequenceRestartedEvent -= value;
                _cameraLoopSequenceRestartedEvent += value;
            }
            remove
            {
                _cameraLoopSequenceRestartedEvent -= value;
            }
        }

        public GameObject DolliesRoot { get { return _dolliesRoot; } }

        protected void Start()
        {
            InitializeCameraRig();
        }

        protected void OnDestroy()
        {
            if (_fader != null)
            {
                _fader.MidCrossFadeEvent -= SwitchDollyOnMidCrossFade;
                _fader.MidCrossFadeEvent -= StopDollyOnMidCrossFade;
            }
            _dolliesRoot = null;
            _dollyCams = null;
            _fader = null;
            _currentDollyCam = null;
            _cameraLoopSequenceRestartedEvent = null;
            _frame = null;
        }

        protected void InitializeCameraRig()
        {
            _rigTravelTime = 0.0f;
            _totalRigDuration = 0.0f;
            InitializeDollies();
        }

        protected void Update()
        {
            if (_endLookAt != null && _dollyCams != null)
            {
                // Example: three 4 second dollies total 12 seconds, so after 6 seconds progress is
                // 0.5, and the default ease-in-out curve puts the point halfway between the start
                // and the offset end.
                _rigTravelTime += Time.deltaTime / _totalRigDuration;
                Vector3 newLookAtPoint = _startLookAt.position + _easingBetweenStartAndCompleteLookAt.Evaluate(_rigTravelTime) * ((_endLookAt.position + _offsetEndLookAt) - _startLookAt.position);
                foreach (DollyCam dollyCam in _dollyCams)
                {
                    // This moves each dolly's LookAt transform itself, so anything else sharing
                    // that transform moves with it.
                    dollyCam.LookAt.position = newLookAtPoint;
                }
            }
        }

        public override void RegisterCameraModule(string frameTag = "Main Frame", bool createIfNew = false)
        {
            if (CameraManager.HasInstance)
            {
                _frame = CameraManager.Instance.GetFrame(frameTag, createIfNew);
                _frame.TryAddCameraModule(this);
            }
        }

        public override void UnregisterCameraModule()
        {
            if (CameraManager.HasInstance)
            {
                _frame.TryRemoveCameraModule(this);
            }
        }

        public override void EnableModule()
        {
            base.EnableModule();
            if (_frame != null)
            {
                // The brain is turned on before the sequence starts, and DisableModule turns it
                // off only after the sequence is stopped.
                _frame.EnableCinemachineBrain();
            }
            StartDollySequence();
        }

        public override void DisableModule()
        {
            StopDollySequence();
            if (_frame != null)
            {
                _frame.DisableCinemachineBrain();
            }
            base.DisableModule();
        }

        protected void InitializeDollies()
        {
            if (_dollyCams == null || _dollyCams.Count <= 0)
            {
                return;
            }
            _totalRigDuration = 0.0f;
            foreach (DollyCam dollyCam in _dollyCams)
            {
                dollyCam.Initialize();
                dollyCam.DollyReachedEndEvent += OnDollyReachTrigger;
                _totalRigDuration += dollyCam.Duration;
            }
            _dolliesRoot.SetActive(false);
        }

        public void InitializeDollyLookAt(Transform startLookAt, Transform endLookAt = null)
        {
            _startLookAt = startLookAt;
            // A null end transform turns off the easing in Update and leaves every look-at at the
            // start position.
            _endLookAt = endLookAt;
            foreach (DollyCam dollyCam in _dollyCams)
            {
                // Needs the dolly list and a non-null start transform.
                dollyCam.LookAt.position = _startLookAt.position;
            }
        }

        public void StartDollySequence()
        {
            if (_fader != null)
            {
                // The screen is forced hidden and then faded in while SwitchDolly below starts the
                // first dolly directly; later fade midpoints advance the dolly.
                _fader.MidCrossFadeEvent += SwitchDollyOnMidCrossFade;
                _fader.ForceHideScreen();
                _fader.FadeIn(_crossFadeDuration);
            }
            _rigTravelTime = 0.0f;
            if (_frame != null)
            {
                _frame.SetCinemachineTransitionStyle(_transitionStyle);
            }
            _dolliesRoot.SetActive(true);
            // A sequence started again begins at the first dolly, as the look-at easing does, not
            // after the dolly it was stopped on.
            if (_currentDollyCam != null)
            {
                _currentDollyCam.Disable();
                _currentDollyCam = null;
            }
            SwitchDolly();
        }

        public void StopDollySequence()
        {
            if (_dolliesRoot.activeSelf)
            {
                if (_fader != null)
                {
                    _fader.MidCrossFadeEvent -= SwitchDollyOnMidCrossFade;
                    // Swaps the switch handler for the stop handler so the next midpoint turns the
                    // dollies off instead of advancing; this fade always lasts half a second.
                    _fader.MidCrossFadeEvent += StopDollyOnMidCrossFade;
                    _fader.CrossFade(0.5f);
                }
                else
                {
                    _dolliesRoot.SetActive(false);
                }
            }
        }

        protected void StartDolly(DollyCam dollyCam)
        {
            if (dollyCam == null)
            {
                Drasario.Common.Logger.LogError(GetType().Name, "unable to start dolly, dolly is null, Abort!");
                return;
            }
            _currentDollyCam = dollyCam;
            _currentDollyCam.Enable();
        }

        protected void SwitchDolly()
        {
            int dollyCount = _dollyCams.Count;
            if (_currentDollyCam != null)
            {
                // Wrapping to 0 from a running dolly means the whole list has played, so the
                // restart event fires; with three dollies this is the step from index 2 to 0.
                _currentDollyCamIndex = (_currentDollyCamIndex + 1) % dollyCount;
                if (_currentDollyCamIndex == 0)
                {
                    _cameraLoopSequenceRestartedEvent?.Invoke();
                }
            }
            else
            {
                _currentDollyCamIndex = 0;
            }
            DollyCam dollyCam = _dollyCams[_currentDollyCamIndex];
            // stop at the last dolly if not looping
            if (_currentDollyCamIndex == dollyCount - 1 && !_isLooping)
            {
                // With looping off and the last index reached, a running dolly is left in place.
                // Only when no dolly is running, as with a single dolly, is the dolly at that
                // index reset and started.
                if (_currentDollyCam == null)
                {
                    dollyCam.Reset();
                    StartDolly(dollyCam);
                }
                return;
            }
            else
            {
                if (_currentDollyCam != null)
                {
                    _currentDollyCam.Reset();
                    _currentDollyCam.Disable();
                }
                if (_currentDollyCamIndex == 0)
                {
                    // Progress restarts with the first dolly, so the look-at eases from the start
                    // again.
                    _rigTravelTime = 0.0f;
                }
                dollyCam.Reset();
                StartDolly(dollyCam);
            }
        }

        protected void SwitchDollyOnMidCrossFade()
        {
            SwitchDolly();
        }

        protected void OnDollyReachTrigger()
        {
            if (_fader != null)
            {
                // The midpoint handler subscribed in StartDollySequence performs the switch.
                _fader.CrossFade(_crossFadeDuration);
            }
            else
            {
                SwitchDolly();
            }
        }

        protected void StopDollyOnMidCrossFade()
        {
            if (_fader != null)
            {
                // Unsubscribes itself so later cross-fades do not turn the root off again.
                _fader.MidCrossFadeEvent -= StopDollyOnMidCrossFade;
            }
            _dolliesRoot.SetActive(false);
        }
    }
}
