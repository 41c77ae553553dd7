/*
 * Lets a UI element be dragged along one axis between two ends set as offsets from its starting
 * local position, and animates it to an end on release or tap. Pointer callbacks drive a state
 * machine: a drag close enough to the axis enters Dragging, MoveTo clamps the position and smooths
 * a speed estimate, and StopDrag either settles at an end or calls FinishTranslation, which picks
 * a target from position plus carried speed and runs the TranslateOverTime coroutine. State
 * changes made through CurrentState swap the sprite, toggle the min-hidden objects and raise the
 * events. Input this element does not take is forwarded to the parent hierarchy.
 */
using Drasario.Common;
using Drasario.Core.Audio;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.UI
{
    /// <summary>
    /// Derives from Selectable so interactable checks and pressed visuals reuse Unity's selection
    /// states.
    /// </summary>
    public class TouchTranslator : Selectable, IBeginDragHandler, IDragHandler, IEndDragHandler, IPointerClickHandler, ISubmitHandler
    {
        #region Exposed variables

        /// <summary>
        /// The element that moves; its local position at Start is the origin that MinPosition and
        /// MaxPosition are offsets from.
        /// </summary>
        [SerializeField] private RectTransform _dragabbleTransform;

        // Dragging

        public enum Axis { Horizontal, Vertical }

        /// <summary>
        /// 0 for horizontal, 1 for vertical; it is used directly as a Vector3 component index, so
        /// only 0 and 1 are meaningful.
        /// </summary>
        [SerializeField, HideInInspector] private int _dragAxis;
        /// <summary>
        /// Largest angle in degrees between the initial drag direction and the axis for the drag to
        /// be taken; the property clamps it to 0 to 90.
        /// </summary>
        [SerializeField, HideInInspector] private float _dragAxisTolerance = 30;
        /// <summary>
        /// Smoothing time for the speed estimate, and also how many seconds ahead the release speed
        /// is projected.
        /// </summary>
        [SerializeField, HideInInspector] private float _speedConservationTime = 0.2f;

        /// <summary>
        /// Offsets along the drag axis from the starting position; min may exceed max, e.g. min 0
        /// and max -300 makes the element open in the negative direction.
        /// </summary>
        [SerializeField, HideInInspector] private float _minPosition;
        [SerializeField, HideInInspector] private float _maxPosition;

        /// <summary>
        /// FinishTranslation lerps between these by position, using the little duration when little
        /// distance remains and the great one for a full run.
        /// </summary>
        [SerializeField, HideInInspector] private float _littleTranslationDuration = 0.5f;
        [SerializeField, HideInInspector] private float _greatTranslationDuration = 1f;

        /// <summary>
        /// When true, a tap or submit toggles between the ends and the click is not passed to the
        /// parent.
        /// </summary>
        [SerializeField, HideInInspector] private bool _translateOnTap = true;

        [SerializeField] public UnityEvent onDragStarted = new UnityEvent();
        [SerializeField] public UnityEvent onDragEnded = new UnityEvent();
        /// <summary>
        /// Raised when the state goes from Min or Min_Pressed to any state outside that pair.
        /// </summary>
        [SerializeField] public UnityEvent onLeavingMinState = new UnityEvent();

        // Translation

        [SerializeField, HideInInspector] private Image _swappingImage;
        /// <summary>
        /// Sprites per state; a null sprite leaves the image unchanged, and Dragging has no sprite,
        /// so the previous one stays.
        /// </summary>
        [SerializeField, HideInInspector] private Sprite _minSprite;
        [SerializeField, HideInInspector] private Sprite _maxSprite;
        [SerializeField, HideInInspector] private Sprite _minPressedSprite;
        [SerializeField, HideInInspector] private Sprite _maxPressedSprite;
        [SerializeField, HideInInspector] private Sprite _translatingSprite;

        /// <summary>
        /// Played by ForceMax and ForceMin only when starting from a resting end, not when
        /// reversing a translation.
        /// </summary>
        [SerializeField] private AudioClip _sfxOpen;
        [SerializeField] private AudioClip _sfxClose;

        /// <summary>
        /// Deactivated while at the min end (Min or Min_Pressed) and activated in every other
        /// state, including while dragging.
        /// </summary>
        [SerializeField, HideInInspector] private List<GameObject> _inactiveObjectsWhenMin = new List<GameObject>();

        // Internals

        public enum TranslatorState { Min, Min_Pressed, Max, Max_Pressed, Dragging, Translating }

        /// <summary>
        /// Assigned directly in Start so setup raises no change notifications; elsewhere it changes
        /// through CurrentState.
        /// </summary>
        private TranslatorState _currentState;
        public event Action<TranslatorState, TranslatorState> StateChanged
        {
            add
            {
                // No doubles
                _stateChangedEvent -= value;
                // Removing a handler that is not subscribed does nothing, so a first subscription
                // is added normally.
                _stateChangedEvent += value;
            }
            remove
            {
                _stateChangedEvent -= value;
            }
        }
        /// <summary>
        /// Invoked with the previous and new state after the sprite and objects have been
        /// refreshed.
        /// </summary>
        private Action<TranslatorState, TranslatorState> _stateChangedEvent;

        /// <summary>
        /// Local position captured at Start; end positions are built from it by replacing only the
        /// drag-axis component.
        /// </summary>
        private Vector3 _untouchedLocalPosition = Vector3.zero;
        /// <summary>
        /// Minus the grab point in the element's own space; adding the pointer's parent-space
        /// position keeps the grabbed point under the pointer instead of snapping the pivot to it.
        /// </summary>
        private Vector3 _dragOffset = Vector3.zero;
        /// <summary>
        /// Estimated velocity in local units per second, smoothed in MoveTo and decayed each frame
        /// while dragging, so a pause before release leaves little throw.
        /// </summary>
        private Vector3 _dragSpeed = Vector3.zero;
        private Vector3 _dragSpeedAttenuationVelocity = Vector3.zero;

        public enum TranslationTarget { None, Min, Max }

        /// <summary>
        /// Target of the running translation, or None when none is running; ForceMax and ForceMin
        /// read it to reverse mid-way.
        /// </summary>
        private TranslationTarget _currentTranslationTarget;
        /// <summary>
        /// Progress 0 to 1 of the running translation; a reversal takes this fraction of the great
        /// duration, e.g. reversing at 0.3 with a great duration of 1 takes 0.3 s.
        /// </summary>
        private float _translateRatio;
        private bool _canTranslate = true;
        private float _minLocalPosition;
        private float _maxLocalPosition;
        /// <summary>
        /// Drag clamp bounds, ordered low to high even when the min end has the larger coordinate.
        /// </summary>
        private float _minAxisClampLocalPosition;
        private float _maxAxisClampLocalPosition;

        #endregion Exposed variables

        #region Properties

        // Dragging
        public RectTransform DragabbleTransform { get { return _dragabbleTransform; } set { _dragabbleTransform = value; } }
        /// <summary>
        /// Any stored value other than 0 reads as Vertical.
        /// </summary>
        public Axis DragAxis { get { return (_dragAxis == 0) ? Axis.Horizontal : Axis.Vertical; } set { _dragAxis = (value == Axis.Horizontal) ? 0 : 1; } }
        public float DragAxisTolerance { get { return _dragAxisTolerance; } set { _dragAxisTolerance = Mathf.Clamp(value, 0, 90); } }
        public float MinPosition { get { return _minPosition; } set { _minPosition = value; } }
        public float MaxPosition { get { return _maxPosition; } set { _maxPosition = value; } }
        public float SpeedConservationTime { get { return _speedConservationTime; } set { _speedConservationTime = value; } }
        public float LittleTranslationDuration { get { return _littleTranslationDuration; } set { _littleTranslationDuration = value; } }
        public float GreatTranslationDuration { get { return _greatTranslationDuration; } set { _greatTranslationDuration = value; } }
        public bool TranslateOnTap { get { return _translateOnTap; } set { _translateOnTap = value; } }

        // Translation
        public Image SwappingImage { get { return _swappingImage; } set { _swappingImage = value; } }
        public Sprite MinSprite
        {
            get
            {
                return _minSprite;
            }
            set
            {
                _minSprite = value;

                // Refreshes only when the changed sprite is the one on show; otherwise it applies
                // at the next matching state or on enable.
                if (isActiveAndEnabled && CurrentState == TranslatorState.Min)
                {
                    SwapImage(_currentState);
                }
            }
        }
        public Sprite MaxSprite
        {
            get
            {
                return _maxSprite;
            }
            set
            {
                _maxSprite = value;

                if (isActiveAndEnabled && CurrentState == TranslatorState.Max)
                {
                    SwapImage(_currentState);
                }
            }
        }
        public Sprite MinPressedSprite
        {
            get
            {
                return _minPressedSprite;
            }
            set
            {
                _minPressedSprite = value;

                if (isActiveAndEnabled && CurrentState == TranslatorState.Min_Pressed)
                {
                    SwapImage(_currentState);
                }
            }
        }
        public Sprite MaxPressedSprite
        {
            get
            {
                return _maxPressedSprite;
            }
            set
            {
                _maxPressedSprite = value;

                if (isActiveAndEnabled && CurrentState == TranslatorState.Max_Pressed)
                {
                    SwapImage(_currentState);
                }
            }
        }
        public Sprite TranslatingSprite
        {
            get
            {
                return _translatingSprite;
            }
            set
            {
                _translatingSprite = value;

                if (isActiveAndEnabled && CurrentState == TranslatorState.Translating)
                {
                    SwapImage(_currentState);
                }
            }
        }

        [HideInInspector]
        public TranslatorState CurrentState
        {
            get
            {
                return _currentState;
            }

            private set
            {
                // Setting the same state does nothing, so no refresh or event fires.
                if (_currentState != value)
                {
                    TranslatorState previousState = _currentState;
                    _currentState = value;
                    _StateChanged(previousState);
                }
            }
        }

        [HideInInspector]
        public bool CanTranslate
        {
            get
            {
                return _canTranslate;
            }
            set
            {
                _canTranslate = value;
            }
        }

        public List<GameObject> InactiveObjectsWhenMin { get { return _inactiveObjectsWhenMin; } }

        #endregion Properties

        #region Methods

        protected override void Start()
        {
            base.Start();

            // Drags and force calls rely on the end positions computed here, so this must have run
            // first.
            _untouchedLocalPosition = DragabbleTransform.localPosition;

            // Example: untouched x 100, MinPosition 0 and MaxPosition 250 give ends at 100 and 350
            // along the axis.
            _minLocalPosition = _untouchedLocalPosition[_dragAxis] + MinPosition;
            _maxLocalPosition = _untouchedLocalPosition[_dragAxis] + MaxPosition;

            _minAxisClampLocalPosition = Mathf.Min(_minLocalPosition, _maxLocalPosition);
            _maxAxisClampLocalPosition = Mathf.Max(_minLocalPosition, _maxLocalPosition);

            // The element starts at Max only when MaxPosition is exactly 0, since the start
            // position is compared with the max end.
            _currentState = IsAtMax() ? TranslatorState.Max : TranslatorState.Min;

            SwapImage(_currentState);

            RefreshInactiveObjectsState();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Reapplies the sprite, since the sprite setters skip refreshing while the component
            // is inactive.
            SwapImage(_currentState);
        }

        protected override void OnDisable()
        {
            base.OnDisable();

            // ForceReset moves the element straight back to its starting local position without
            // animation.
            if (CurrentState != TranslatorState.Min)
            {
                // Reset if we quit the scene or are destroyed in a non-min state
                ForceReset();
            }
        }

        private void Update()
        {
            if (CurrentState == TranslatorState.Dragging)
            {
                // Decays speed toward zero while the pointer is held, so holding still before
                // release leaves little carried speed.
                _dragSpeed = Vector3.SmoothDamp(_dragSpeed, Vector3.zero, ref _dragSpeedAttenuationVelocity, SpeedConservationTime);
            }
        }

        public void ForceMax()
        {
            Vector3 maxLocalPos = _untouchedLocalPosition;
            maxLocalPos[_dragAxis] = _maxLocalPosition;

            // From a resting min end this runs a full-length translation; during a translation
            // heading to Min it reverses from the current position; other states are left alone.
            if (CurrentState.IsAtMin())
            {
                if (_sfxOpen != null && UISoundManager.HasInstance)
                {
                    UISoundManager.Instance.PlayUISound(_sfxOpen);
                }

                StartCoroutine(TranslateOverTime(DragabbleTransform.localPosition, maxLocalPos, GreatTranslationDuration, TranslationTarget.Max));
            }
            else if (CurrentState == TranslatorState.Translating && _currentTranslationTarget == TranslationTarget.Min)
            {
                StopAllCoroutines();
                // The reversal duration is scaled by how far the previous translation got.
                StartCoroutine(TranslateOverTime(DragabbleTransform.localPosition, maxLocalPos, _translateRatio * GreatTranslationDuration, TranslationTarget.Max));
            }
        }

        public void ForceMin()
        {
            Vector3 minLocalPos = _untouchedLocalPosition;
            minLocalPos[_dragAxis] = _minLocalPosition;

            // Mirrors ForceMax: a full-length translation from a resting max end, or a reversal of
            // a translation heading to Max.
            if (CurrentState.IsAtMax())
            {
                if (_sfxClose != null && UISoundManager.HasInstance)
                {
                    UISoundManager.Instance.PlayUISound(_sfxClose);
                }

                StartCoroutine(TranslateOverTime(DragabbleTransform.localPosition, minLocalPos, GreatTranslationDuration, TranslationTarget.Min));
            }
            else if (_currentTranslationTarget == TranslationTarget.Max)
            {
                StopAllCoroutines();
                StartCoroutine(TranslateOverTime(DragabbleTransform.localPosition, minLocalPos, _translateRatio * GreatTranslationDuration, TranslationTarget.Min));
            }
        }

        private void _StateChanged(TranslatorState previousState)
        {
            // Visuals are refreshed before listeners run, so handlers see the updated sprite and
            // objects.
            SwapImage(CurrentState);

            RefreshInactiveObjectsState();

            // Resting and pressed min count as the same end, so Min to Min_Pressed does not raise
            // the event.
            if (previousState.IsAtMin() && !CurrentState.IsAtMin())
            {
                onLeavingMinState.Invoke();
            }

            _stateChangedEvent?.Invoke(previousState, CurrentState);
        }

        private void StartDrag(Vector3 globalPointerPos)
        {
            // Stops any running translation so grabbing mid-animation takes control from the
            // current position.
            StopAllCoroutines();
            CurrentState = TranslatorState.Dragging;

            _dragOffset = -DragabbleTransform.InverseTransformPoint(globalPointerPos);

            onDragStarted.Invoke();
        }

        private void StopDrag()
        {
            // Exact float comparison: only a drag clamped to an end counts as resting there; any
            // other position is finished by a translation.
            if (IsAtMin())
            {
                CurrentState = TranslatorState.Min;
            }
            else if (IsAtMax())
            {
                CurrentState = TranslatorState.Max;
            }
            else
            {
                FinishTranslation();
            }

            onDragEnded.Invoke();
        }

        private void FinishTranslation()
        {
            Vector3 currentLocalPos = DragabbleTransform.localPosition;
            // Projects the position by carried speed, e.g. position 200, speed 500 and time 0.2
            // predict 300.
            float predictedLocalPosition = currentLocalPos[_dragAxis] + _dragSpeed[_dragAxis] * SpeedConservationTime;

            // Ratio of the current position between the ends, 0 at min and 1 at max; it sets the
            // duration only.
            float predictedPositionRatio = Mathf.InverseLerp(_minLocalPosition, _maxLocalPosition, currentLocalPos[_dragAxis]);
            // Ratio of the predicted position, clamped to 0 to 1; it chooses the target, so a fast
            // flick can reach the end the element is not yet near.
            float speedInfluence = Mathf.InverseLerp(_minLocalPosition, _maxLocalPosition, predictedLocalPosition);

            float translationDuration = _greatTranslationDuration;

            Vector3 targetVector = _untouchedLocalPosition;
            TranslationTarget currentTarget = TranslationTarget.None;

            // Heading to Min; speed pointing toward max is zeroed so it cannot tighten the
            // duration cap below.
            if (speedInfluence < 0.5f)
            {
                if (Mathf.Sign(_maxLocalPosition - _minLocalPosition) == Mathf.Sign(_dragSpeed[_dragAxis]))
                {
                    _dragSpeed[_dragAxis] = 0;
                }

                targetVector[_dragAxis] = _minLocalPosition;

                // Ratio 0 gives the little duration and 1 the great one, e.g. little 0.5, great 1
                // and ratio 0.4 give 0.7 s.
                translationDuration = Mathf.Lerp(_littleTranslationDuration, _greatTranslationDuration, predictedPositionRatio);
                currentTarget = TranslationTarget.Min;
            }
            else
            {
                // Heading to Max; speed pointing toward min is zeroed for the same reason.
                if (Mathf.Sign(_maxLocalPosition - _minLocalPosition) != Mathf.Sign(_dragSpeed[_dragAxis]))
                {
                    _dragSpeed[_dragAxis] = 0;
                }

                targetVector[_dragAxis] = _maxLocalPosition;

                // Reversed for max: ratio 1, already near the max end, gives the little duration.
                translationDuration = Mathf.Lerp(_greatTranslationDuration, _littleTranslationDuration, predictedPositionRatio);
                currentTarget = TranslationTarget.Max;
            }

            // Caps the duration at the time the carried speed needs to cover the distance, so a
            // throw is not slowed; e.g. 100 units at 500 per second caps at 0.2 s, and
            // float.Epsilon avoids division by zero.
            translationDuration = Mathf.Min(translationDuration, Vector3.Distance(currentLocalPos, targetVector) / Mathf.Max(_dragSpeed.magnitude, float.Epsilon));

            StartCoroutine(TranslateOverTime(currentLocalPos, targetVector, translationDuration, currentTarget));
        }

        private void MoveTo(Vector3 globalPointerPos)
        {
            Vector3 newLocalPosition = DragabbleTransform.localPosition;
            // The pointer in the parent's space, the same space as localPosition.
            Vector3 pointerLocalPosition = DragabbleTransform.parent.InverseTransformPoint(globalPointerPos);

            // Only the drag axis moves, clamped to the ordered ends.
            newLocalPosition[_dragAxis] = Mathf.Clamp(_dragOffset[_dragAxis] + pointerLocalPosition[_dragAxis], _minAxisClampLocalPosition, _maxAxisClampLocalPosition);

            // Uses the position before the assignment below to get this frame's velocity, so the
            // order of these steps matters.
            _dragSpeed = Vector3.SmoothDamp(
                _dragSpeed,
                (newLocalPosition - DragabbleTransform.localPosition) / Time.deltaTime,
                ref _dragSpeedAttenuationVelocity, SpeedConservationTime);

            DragabbleTransform.localPosition = newLocalPosition;
        }

        private bool IsAtMin()
        {
            // Exact float equality, so a position merely close to the end does not count.
            return DragabbleTransform.localPosition[_dragAxis] == _minLocalPosition;
        }

        private bool IsAtMax()
        {
            return DragabbleTransform.localPosition[_dragAxis] == _maxLocalPosition;
        }

        private bool ValidateAxisTolerance(Vector2 dragDirection)
        {
            switch (DragAxis)
            {
                case Axis.Horizontal:
                    // Accepts a direction within the tolerance angle of the axis, e.g. 30 degrees
                    // needs at least cos 30°, about 0.866, of the unit vector on that axis; a zero
                    // delta fails.
                    return Mathf.Abs(dragDirection.normalized.x) >= Mathf.Cos(Mathf.Deg2Rad * DragAxisTolerance);
                case Axis.Vertical:
                    return Mathf.Abs(dragDirection.normalized.y) >= Mathf.Cos(Mathf.Deg2Rad * DragAxisTolerance);
            }

            return false;
        }

        private void SwapImage(TranslatorState state)
        {
            if (SwappingImage != null)
            {
                Sprite stateSprite = null;

                switch (state)
                {
                    case TranslatorState.Min:
                        stateSprite = MinSprite;
                        break;
                    case TranslatorState.Max:
                        stateSprite = MaxSprite;
                        break;
                    case TranslatorState.Min_Pressed:
                        stateSprite = MinPressedSprite;
                        break;
                    case TranslatorState.Max_Pressed:
                        stateSprite = MaxPressedSprite;
                        break;
                    case TranslatorState.Translating:
                        stateSprite = TranslatingSprite;
                        break;
                }

                if (stateSprite != null)
                {
                    SwappingImage.sprite = stateSprite;
                }
            }
        }

        private void RefreshInactiveObjectsState()
        {
            if (InactiveObjectsWhenMin.Count > 0)
            {
                if (CurrentState.IsAtMin())
                {
                    ActivateObjects(InactiveObjectsWhenMin, false);
                }
                else
                {
                    ActivateObjects(InactiveObjectsWhenMin, true);
                }
            }
        }

        private void ActivateObjects(List<GameObject> gameObjects, bool active)
        {
            for (int i = 0; i < gameObjects.Count; i++)
            {
                // Only objects whose state differs are touched.
                if (gameObjects[i].activeSelf != active)
                {
                    gameObjects[i].SetActive(active);
                }
            }
        }

        private void ForceReset()
        {
            // The state is set through CurrentState so listeners learn of the reset.
            StopAllCoroutines();

            DragabbleTransform.localPosition = _untouchedLocalPosition;
            CurrentState = IsAtMax() ? TranslatorState.Max : TranslatorState.Min;
        }

        private IEnumerator TranslateOverTime(Vector3 startingLocalPosition, Vector3 targetLocalPosition, float duration, TranslationTarget endTarget)
        {
            // A zero or negative duration skips the animation and only sets the end state.
            if (duration > 0.0f)
            {
                // Recorded before switching to Translating so a ForceMax or ForceMin called
                // meanwhile can reverse it.
                _currentTranslationTarget = endTarget;

                CurrentState = TranslatorState.Translating;

                _translateRatio = 0.0f;

                // Clamp01 makes the ratio land exactly on 1, ending the loop; each step first
                // waits a frame, so movement starts on the next frame.
                while (_translateRatio != 1.0f)
                {
                    yield return null;

                    _translateRatio = Mathf.Clamp01(_translateRatio + Time.deltaTime / duration);

                    // Sine ease-out: quick start, slow arrival.
                    DragabbleTransform.localPosition = Vector3.Lerp(startingLocalPosition, targetLocalPosition, Easing.EaseOut(_translateRatio, EasingType.Sine));
                }
            }

            if (endTarget == TranslationTarget.Min)
            {
                CurrentState = TranslatorState.Min;
            }
            else
            {
                CurrentState = TranslatorState.Max;
            }

            // Cleared last, after the end state is set, so it reads None whenever no translation
            // is running.
            _currentTranslationTarget = TranslationTarget.None;
        }

        #endregion Methods

        #region Callbacks

        public void OnBeginDrag(PointerEventData eventData)
        {
            // The drag must start roughly along the axis and translating must be allowed;
            // otherwise the parent hierarchy gets the drag.
            if (ValidateAxisTolerance(eventData.delta) && CanTranslate)
            {
                // Call start drag if tolerance is met
                Vector3 pointerPosition = Vector3.zero;
                // Converts the screen point to a world point on the element's plane.
                RectTransformUtility.ScreenPointToWorldPointInRectangle(DragabbleTransform, eventData.position, eventData.pressEventCamera, out pointerPosition);

                StartDrag(pointerPosition);
            }
            else
            {
                // Forward to parent otherwise
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.beginDragHandler);
            }
        }

        public void OnDrag(PointerEventData eventData)
        {
            // Only a drag this element accepted in OnBeginDrag moves it; other drags keep going to
            // the parent.
            if (CurrentState == TranslatorState.Dragging)
            {
                Vector3 pointerPosition = Vector3.zero;
                RectTransformUtility.ScreenPointToWorldPointInRectangle(DragabbleTransform, eventData.position, eventData.pressEventCamera, out pointerPosition);

                MoveTo(pointerPosition);
            }
            else
            {
                // Forward to parent otherwise
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.dragHandler);
            }
        }

        public void OnEndDrag(PointerEventData eventData)
        {
            if (CurrentState == TranslatorState.Dragging)
            {
                StopDrag();
            }
            else
            {
                // Forward to parent otherwise
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.endDragHandler);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            // Press does the toggle; the branch below only decides whether the parent also hears
            // the click.
            Press();

            if (TranslateOnTap && CanTranslate)
            {
                // Handle the click even when we don't care about it
            }
            else
            {
                // Forward to parent otherwise
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.pointerClickHandler);
            }
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);

            // Touching during a translation grabs the element at once, without waiting for a drag
            // to begin.
            if (CurrentState == TranslatorState.Translating && CanTranslate)
            {
                // Stop the translation if we touch while it's going on
                Vector3 pointerPosition = Vector3.zero;
                RectTransformUtility.ScreenPointToWorldPointInRectangle(DragabbleTransform, eventData.position, eventData.pressEventCamera, out pointerPosition);

                StartDrag(pointerPosition);
            }
            else
            {
                // Forward to parent otherwise
                ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.pointerDownHandler);

                // Pressed states come only from resting ends; Dragging and Translating are left as
                // they are.
                if (_currentState == TranslatorState.Min)
                {
                    CurrentState = TranslatorState.Min_Pressed;
                }
                else if (CurrentState == TranslatorState.Max)
                {
                    CurrentState = TranslatorState.Max_Pressed;
                }
            }
        }

        public override void OnPointerUp(PointerEventData eventData)
        {
            base.OnPointerUp(eventData);

            // The parent always hears the release, unlike the other pointer events.
            ExecuteEvents.ExecuteHierarchy(transform.parent.gameObject, eventData, ExecuteEvents.pointerUpHandler);

            // A press that grabbed a translation and was released without dragging ends here,
            // since no OnEndDrag follows.
            if (!eventData.dragging && CurrentState == TranslatorState.Dragging)
            {
                StopDrag();
            }
            else if (eventData.pointerCurrentRaycast.gameObject != gameObject || !CanTranslate)
            {
                // Reset states on a failed release
                if (CurrentState == TranslatorState.Min_Pressed)
                {
                    CurrentState = TranslatorState.Min;
                }
                else if (CurrentState == TranslatorState.Max_Pressed)
                {
                    CurrentState = TranslatorState.Max;
                }
            }
        }

        public void OnSubmit(BaseEventData eventData)
        {
            // Keyboard or gamepad submit toggles like a tap, then shows the pressed visual for the
            // colour fade time.
            Press();

            // if we aren't active, return.
            if (!IsActive() || !IsInteractable())
                return;

            DoStateTransition(SelectionState.Pressed, false);
            StartCoroutine(OnFinishSubmit());
        }

        private IEnumerator OnFinishSubmit()
        {
            // Waits in unscaled time, so the pressed visual also ends while time is scaled to
            // zero.
            var fadeTime = colors.fadeDuration;
            var elapsedTime = 0f;

            while (elapsedTime < fadeTime)
            {
                elapsedTime += Time.unscaledDeltaTime;
                yield return null;
            }

            DoStateTransition(currentSelectionState, false);
        }

        protected virtual void Press()
        {
            // if we aren't active, return.
            if (!IsActive() || !IsInteractable())
                return;

            // Dragging and Translating match no case, so a tap while moving does nothing here.
            if (TranslateOnTap && CanTranslate)
            {
                switch (CurrentState)
                {
                    case TranslatorState.Min:
                    case TranslatorState.Min_Pressed:

                        ForceMax();
                        break;
                    case TranslatorState.Max:
                    case TranslatorState.Max_Pressed:

                        ForceMin();
                        break;
                }
            }
        }

        #endregion Callbacks
    }

    /// <summary>
    /// State groupings used by the translator; IsOnCourse is true while the element is dragged or
    /// translating.
    /// </summary>
    public static class TouchTranslatorExtensions
    {
        #region TranslatorState extensions

        public static bool IsAtMin(this TouchTranslator.TranslatorState state)
        {
            return state == TouchTranslator.TranslatorState.Min || state == TouchTranslator.TranslatorState.Min_Pressed;
        }

        public static bool IsAtMax(this TouchTranslator.TranslatorState state)
        {
            return state == TouchTranslator.TranslatorState.Max || state == TouchTranslator.TranslatorState.Max_Pressed;
        }

        public static bool IsOnCourse(this TouchTranslator.TranslatorState state)
        {
            return state == TouchTranslator.TranslatorState.Dragging || state == TouchTranslator.TranslatorState.Translating;
        }

        #endregion TranslatorState extensions
    }
}
