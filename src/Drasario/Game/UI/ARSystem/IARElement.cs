/*
 * Base for AR UI elements that fade a CanvasGroup in and out, cache their distance to the current
 * camera once per frame, and pass camera changes to their registered components. Visibility
 * depends on two flags. The overlay sets one each frame through AllowAndUpdateVisibility, and
 * callers set the other through FadeIn and FadeOut. The element shows only when both are true,
 * unless a fade lock freezes the current alpha. Timed fades move through FadingIn or FadingOut and
 * are advanced in Update until they settle in Displayed or Hidden. Subclasses must call Initialize
 * before any fade, because it creates the CanvasGroup.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.Game.UI.ARSystem {
    using Camera = UnityEngine.Camera;

    public abstract class IARElement : MonoBehaviour {
        [SerializeField]
        private float _fadeInDuration = 0.5f;
        [SerializeField]
        private float _fadeOutDuration = 0.5f;
        [SerializeField]
        private List<IARComponent> _components = new List<IARComponent>();

        /// <summary>
        /// Elements start Hidden, and Initialize sets alpha 0 to match.
        /// </summary>
        private ARFadeState _fadeState = ARFadeState.Hidden;
        private Distance _distanceToCamera = Distance.Zero;
        private Vector3 _positionOffset = Vector3.zero;
        /// <summary>
        /// Set by AROverlay each frame from the view test; false forces an instant fade-out
        /// regardless of the other flag.
        /// </summary>
        private bool _allowVisibility = true;
        [SerializeField]
        private bool _isActive = false;
        /// <summary>
        /// Set by FadeIn and FadeOut. A fade-in requested while the overlay disallows visibility is
        /// remembered and carried out once the overlay allows it again.
        /// </summary>
        private bool _externalWantedVisibility = true;

        private Camera _currentCamera = null;
        private Transform _currentCameraTransform = null;

        [SerializeField]
        private CanvasGroup _group = null;

        /// <summary>
        /// Frame stamp for the distance cache; it is 0 until the first computation with a camera.
        /// </summary>
        private int _distanceToCameraFrame = 0;
        private bool _isFadeLocked = false;
        private Transform _root = null;

        private float _fadeDuration = 0f;
        private float _fadeTimer = 0f;
        private float _fadeStartAlpha = 0f;
        private float _fadeTargetAlpha = 0f;
        private Action _fadeInStartedEvent = null;
        private Action _fadeOutStartedEvent = null;

        public bool IsActive => _isActive;
        public Camera CurrentCamera => _currentCamera;
        public Transform CurrentCameraTransform => _currentCameraTransform;
        public Transform Root => _root;
        public CanvasGroup Group => _group;
        public bool IsFadeLocked => _isFadeLocked;
        protected int DistanceToCameraFrame {
            get => _distanceToCameraFrame;
            set => _distanceToCameraFrame = value;
        }

        public virtual Distance DistanceToCamera {
            get {
                // Computed at most once per frame. Without a camera, the last value is returned
                // (Zero at first) and the frame is not stamped, so the next read tries again.
                if (Time.frameCount != _distanceToCameraFrame) {
                    if (CurrentCamera != null) {
                        _distanceToCamera = ProcessDistance();

                        _distanceToCameraFrame = Time.frameCount;
                    }
                }

                return _distanceToCamera;
            }
            protected set => _distanceToCamera = value;
        }

        public Vector3 PositionOffset {
            get => _positionOffset;
            set => _positionOffset = value;
        }

        #region Events

        public event Action FadeInStarted {
            // Removing before adding ensures each handler is registered once, however many times
            // it subscribes.
            add {
                _fadeInStartedEvent -= value;
                _fadeInStartedEvent += value;
            }
            remove => _fadeInStartedEvent -= value;
        }

        public event Action FadeOutStarted {
            add {
                _fadeOutStartedEvent -= value;
                _fadeOutStartedEvent += value;
            }
            remove => _fadeOutStartedEvent -= value;
        }

        #endregion

        #region IARElement Methods

        protected virtual void Initialize() {
            // Adds a fresh CanvasGroup, replacing any group assigned in the inspector, and then
            // hides the element so its alpha starts at 0.
            _group = gameObject.AddComponent<CanvasGroup>();
            _root = transform;
            InstantFadeOut();
        }

        protected virtual Distance ProcessDistance() {
            // Default measure from the element's own position; AROverlayElement overrides it to
            // measure from the target.
            return Distance.FromMeters(Vector3.Distance(_root.position, CurrentCamera.transform.position));
        }

        public bool IsDisplayedOrFadingIn() {
            return _fadeState == ARFadeState.Displayed || _fadeState == ARFadeState.FadingIn;
        }

        public void AllowAndUpdateVisibility(bool allow) {
            _allowVisibility = allow;

            // Allowing fades in only if callers also want the element shown. Disallowing hides it
            // instantly with a zero duration, without touching the callers' wish. Example: FadeOut
            // followed by allow=true leaves the element hidden.
            if (_allowVisibility && _externalWantedVisibility) {
                FadeInInternal();
            }
            else if (!_allowVisibility) {
                FadeOutInternal(0f);
            }
        }

        /// <summary>
        /// A negative override, the default -1, means the serialized duration is used; 0 shows the
        /// element at once.
        /// </summary>
        public void FadeIn(float durationOverride = -1f) {
            _externalWantedVisibility = true;

            if (_allowVisibility) {
                FadeInInternal(durationOverride);
            }
        }

        private void FadeInInternal(float durationOverride = -1f) {
            if (_isFadeLocked) {
                return;
            }

            // An element already shown or fading in is left as is, so repeated calls do not
            // restart the fade or raise the event again.
            if (_fadeState == ARFadeState.Displayed || _fadeState == ARFadeState.FadingIn) {
                return;
            }

            float duration = durationOverride >= 0f ? durationOverride : _fadeInDuration;

            // A timed fade is started only on an active object, because Update drives it.
            // Otherwise the element jumps to alpha 1. In both cases the state is set before
            // FadeInStarted fires.
            if (gameObject.activeInHierarchy && duration > 0f) {
                _fadeState = ARFadeState.FadingIn;

                SendFadeInStartedEvent();

                StartFade(1f, duration);
            }
            else {
                _fadeState = ARFadeState.Displayed;
                SetAlpha(1f);

                SendFadeInStartedEvent();
            }
        }

        public void FadeOut(float durationOverride = -1f) {
            _externalWantedVisibility = false;

            FadeOutInternal(durationOverride);
        }

        private void FadeOutInternal(float durationOverride = -1f) {
            if (_isFadeLocked) {
                return;
            }

            float duration = durationOverride >= 0f ? durationOverride : _fadeOutDuration;

            // Any zero or negative duration hides the element and raises FadeOutStarted on every
            // call, even when it is already hidden; the overlay's per-frame disallow takes this
            // path.
            if (duration <= 0f) {
                InstantFadeOut();

                SendFadeOutStartedEvent();
            }
            else if (_fadeState != ARFadeState.Hidden && _fadeState != ARFadeState.FadingOut) {
                if (gameObject.activeInHierarchy) {
                    _fadeState = ARFadeState.FadingOut;

                    SendFadeOutStartedEvent();

                    StartFade(0f, duration);
                }
                else {
                    InstantFadeOut();
                    SendFadeOutStartedEvent();
                }
            }
        }

        private void InstantFadeOut() {
            _fadeState = ARFadeState.Hidden;
            SetAlpha(0f);
        }

        /// <summary>
        /// While locked, both fade paths return early, so alpha and state stay frozen until
        /// UnlockFade.
        /// </summary>
        public void LockFade() {
            _isFadeLocked = true;
        }

        public void UnlockFade() {
            _isFadeLocked = false;
        }

        public virtual void Activate() {
            SetActive(true);
        }

        public virtual void Deactivate() {
            SetActive(false);
        }

        public virtual void SetCamera(Camera newCamera) {
            if (newCamera == null) {
                Logger.LogError(GetType().Name, "The given camera is null");
            }

            _currentCamera = newCamera;
            // After the element stores the camera, every registered component gets the same
            // camera.
            _currentCameraTransform = _currentCamera.transform;

            foreach (var component in _components) {
                component.SetCamera(newCamera);
            }
        }

        #endregion

        #region Life Cycle

        protected virtual void Awake() {
        }

        protected virtual void OnDestroy() {
            _currentCamera = null;
            _currentCameraTransform = null;
            _root = null;

            _fadeInStartedEvent = null;
            _fadeOutStartedEvent = null;
        }

        protected virtual void OnEnable() {
            // Subscribes only if the camera manager exists when the element is enabled; an element
            // enabled earlier misses the events.
            if (MainCameraEventHandler.HasInstance) {
                MainCameraEventHandler.Instance.MainCameraChanged += OnCameraChanged;
            }
        }

        protected virtual void OnDisable() {
            if (MainCameraEventHandler.HasInstance) {
                MainCameraEventHandler.Instance.MainCameraChanged -= OnCameraChanged;
            }
        }

        protected virtual void Update() {
            // Only the two transitional states need per-frame work.
            if (_fadeState == ARFadeState.FadingIn || _fadeState == ARFadeState.FadingOut) {
                UpdateFade();
            }
        }

        #endregion

        private void OnCameraChanged(Camera camera) {
            // A null main camera is ignored, and the element keeps its previous camera.
            if (camera != null) {
                SetCamera(camera);
            }
        }

        protected void AddComponent(IARComponent component) {
            // A duplicate is neither added again nor initialized again.
            if (_components.Contains(component)) {
                return;
            }

            _components.Add(component);
            component.Init(this);
        }

        protected void RemoveComponent(IARComponent component) {
            if (_components.Contains(component) == false) {
                return;
            }

            _components.Remove(component);
        }

        protected void SetAlpha(float alpha) {
            _group.alpha = alpha;
        }

        private void SetActive(bool isActive) {
            _isActive = isActive;
        }

        private void SendFadeInStartedEvent() {
            if (_fadeInStartedEvent != null) {
                _fadeInStartedEvent.Invoke();
            }
        }

        private void SendFadeOutStartedEvent() {
            if (_fadeOutStartedEvent != null) {
                _fadeOutStartedEvent.Invoke();
            }
        }

        private void StartFade(float targetAlpha, float fadeDuration) {
            _fadeTargetAlpha = targetAlpha;

            // A fade toward a visible alpha marks the element active; UpdateFade clears the flag
            // when a fade-out finishes.
            if (_fadeTargetAlpha > 0f) {
                SetActive(true);
            }

            _fadeStartAlpha = Group.alpha;

            float alphaDiff = Mathf.Abs(_fadeStartAlpha - _fadeTargetAlpha);

            // Duration is scaled by the alpha still to cover, so fade speed stays constant.
            // Example: fading out over 0.5 s from alpha 0.4 takes 0.2 s.
            _fadeDuration = Mathf.Lerp(0f, fadeDuration, alphaDiff);
            _fadeTimer = 0f;
        }

        private void UpdateFade() {
            _fadeTimer += Time.deltaTime;

            // Mathf.Lerp clamps t to 0..1, so an overshooting timer, or a zero duration when alpha
            // already equals the target, lands exactly on the target and ends the fade this frame.
            SetAlpha(Mathf.Lerp(_fadeStartAlpha, _fadeTargetAlpha, _fadeTimer / _fadeDuration));

            if (_fadeTimer >= _fadeDuration) {
                // Snaps to the exact target before the state settles.
                _group.alpha = _fadeTargetAlpha;

                if (_fadeTargetAlpha <= 0f) {
                    _fadeState = ARFadeState.Hidden;

                    SetActive(false);
                }
                else {
                    _fadeState = ARFadeState.Displayed;
                }
            }
        }
    }
}
