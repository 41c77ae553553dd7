/*
 * Keeps one highlighter object framing whatever UI object the EventSystem has selected. Each
 * Update polls the selection. On a change, OnFocusChanged resolves the RectTransform to frame,
 * reparents the highlighter under it, sizes it with padding, swaps its sprite and raises
 * FocusChanged. With an unchanged selection the size is refreshed every frame. While the input
 * manager reports no main device, the highlighter is parked back under the mask transform, and
 * device-availability and game-mode events call RefreshActivationCondition to update this between
 * selection changes.
 */
using System;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class SelectableHighlighterManager : Singleton<SelectableHighlighterManager>
    {
        [SerializeField]
        private UIFocusableHighlighter _highlighterPrefab = default;

        /// <summary>
        /// Added on every side of the framed rect, so each dimension grows by twice this value.
        /// </summary>
        [SerializeField]
        private Vector2 _highlighterDefaultPadding = new Vector2(58, 58);
        /// <summary>
        /// The padding actually used by UpdateHighlighterSize; Awake sets it to the default.
        /// </summary>
        private Vector2 _highlighterCurrentPadding = Vector2.zero;

        /// <summary>
        /// The highlighter's parent while it frames nothing; CreateHighlighter refuses to build a
        /// highlighter without it.
        /// </summary>
        [SerializeField]
        private RectTransform _maskTransform = default;

        private UIFocusableHighlighter _highlighterInstance;
        private GameObject _currentSelectableObject;
        private RectTransform _currentHighlightable;
        /// <summary>
        /// Reused by UpdateHighlighterSize so per-frame sizing does not allocate.
        /// </summary>
        private Vector3[] _corners = new Vector3[4];
        private static Vector2 DEFAULT_PIVOT = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// Scratch vectors reused when writing the highlighter's anchoredPosition and sizeDelta.
        /// </summary>
        private Vector2 _newPosition;
        private Vector2 _newSize;

        /// <summary>
        /// Raised with (new focus, previous focus); the new focus is never null when it is raised.
        /// </summary>
        private Action<GameObject, GameObject> _focusChangedEvent;

        protected Vector2 HighlighterDefaultPadding { get => _highlighterDefaultPadding; }

        public event Action<GameObject, GameObject> FocusChanged
        {
            add
            {
                // Removing before adding keeps a handler from being registered twice, so
                // subscribing again still yields one call per focus change.
                _focusChangedEvent -= value;
                _focusChangedEvent += value;
            }

            remove
            {
                _focusChangedEvent -= value;
            }
        }

        private void OnDeviceAvailabilityChanged(bool hasDevice)
        {
            RefreshActivationCondition();
        }

        protected virtual void OnGameModeStarted(IGameMode gameMode)
        {
            RefreshActivationCondition();
        }

        protected virtual void OnGameModeStopped(IGameMode gameMode)
        {
            RefreshActivationCondition();
        }

        protected override void Awake()
        {
            base.Awake();
            _highlighterCurrentPadding = _highlighterDefaultPadding;
            // The highlighter is built here, under the mask, before any selection has been seen.
            CreateHighlighter();
        }

        protected void Start()
        {
            InputManager.Instance.DeviceAvailabilityChangedEvent += OnDeviceAvailabilityChanged;

            // GameModeManager may be absent; game-mode changes then never trigger a refresh.
            if(GameModeManager.Instance != null)
            {
                GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped += OnGameModeStopped;
            }

        }

        protected override void OnDestroy()
        {
            //Handle null reference during application shutdown
            if (IInputManager.HasInstance)
            {
                InputManager.Instance.DeviceAvailabilityChangedEvent -= OnDeviceAvailabilityChanged;
            }
            if(GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
                GameModeManager.Instance.GameModeStopped -= OnGameModeStopped;
            }

            // The highlighter is a separately instantiated object that may sit under a selectable,
            // so it is destroyed explicitly along with this manager.
            if (_highlighterInstance != null)
            {
                if (!_highlighterInstance.Equals(null))
                {
                    Destroy(_highlighterInstance.gameObject);
                }

                _highlighterInstance = null;
            }

            _currentSelectableObject = null;
            _currentHighlightable = null;
            base.OnDestroy();
        }

        private bool CanShowHightlighter()
        {
            return InputManager.Instance.HasMainDevice;
        }

        public void Update()
        {
            // A missing highlighter (never built, or destroyed along with a parent it was framing)
            // is rebuilt only while a main device exists; otherwise the frame does nothing.
            if (_highlighterInstance == null)
            {
                if (!CanShowHightlighter())
                {
                    return;
                }
                CreateHighlighter();
            }

            GameObject selectableObject = GetCurrentSelectedGameObject();
            if (_currentSelectableObject != selectableObject)
            {
                // A selection change while no main device exists counts as losing focus, which
                // hides the highlighter and clears the tracked selection.
                if (!CanShowHightlighter())
                {
                    selectableObject = null;
                }
                OnFocusChanged(selectableObject, _currentSelectableObject);
            }
            else if (selectableObject != null)
            {
                // Same selection: resizing every frame keeps the frame matched to its target as
                // layout changes.
                UpdateHighlighterSize(_currentHighlightable, _highlighterInstance.RectTransform);
            }
        }

        private void CreateHighlighter()
        {
            // Builds only when there is no live instance. Without a mask it logs and leaves the
            // instance null, so Update retries, and logs again, each frame a device exists.
            if (_highlighterInstance == null || _highlighterInstance.Equals(null))
            {
                if (_maskTransform != null)
                {
                    _highlighterInstance = null;
                    _highlighterInstance = Instantiate(_highlighterPrefab);
                    _highlighterInstance.RectTransform.SetParent(_maskTransform, false);
                }
                else
                {
                    Drasario.Common.Logger.LogError(GetType().Name, "Can't create highlighter");
                }
            }
        }

        private GameObject GetCurrentSelectedGameObject()
        {
            // With no active EventSystem the result is null, which OnFocusChanged treats as losing
            // focus.
            if (EventSystem.current == null)
            {
                return null;
            }
            return EventSystem.current.currentSelectedGameObject;
        }

        private void OnFocusChanged(GameObject newFocus, GameObject previousFocus)
        {
            // Objects without a RectTransform cannot be framed and count as having no focus.
            if (newFocus == null || newFocus.Equals(null) || !(newFocus.transform is RectTransform))
            {
                UnselectAndHideHighlighter();
                return;
            }

            _currentHighlightable = GetHighlightableFromFocus(newFocus);

            // A refusing disabler still records the selection and raises FocusChanged but hides
            // the highlighter. Since the selection is recorded, the disabler is not asked again
            // until the selection changes.
            if (HaveDisabler(_currentHighlightable))
            {
                _currentSelectableObject = newFocus;
                _focusChangedEvent?.Invoke(newFocus, previousFocus);
                HideHighlighter();
                return;
            }

            // If framing fails, the tracked selection is cleared, so the next Update sees a
            // difference and retries.
            if (SetHighlighterOnSelectable(_currentHighlightable))
            {
                _currentSelectableObject = newFocus;

                // The sprite comes from the focused object itself, not from any alternative
                // highlightable resolved for it.
                _highlighterInstance.UpdateSprite(_currentSelectableObject.gameObject);

                _focusChangedEvent?.Invoke(newFocus, previousFocus);
            }
            else
            {
                UnselectAndHideHighlighter();
            }
        }

        /// <summary>
        /// The disabler is looked up on the resolved highlightable, which may differ from the
        /// focused object. The base disabler returns false, so its presence alone hides the
        /// highlighter unless a subclass allows it.
        /// </summary>
        private static bool HaveDisabler(RectTransform currentHighlightable)
        {
            if (currentHighlightable == null)
            {
                return false;
            }

            UIFocusableHighlighterDisabler disabler = currentHighlightable.gameObject.GetComponentNoAlloc<UIFocusableHighlighterDisabler>();

            return (disabler != null && !disabler.CanActivate());
        }

        private void UnselectAndHideHighlighter()
        {
            _currentSelectableObject = null;
            _currentHighlightable = null;
            HideHighlighter();
        }

        /// <summary>
        /// With nothing tracked and a device available, focus handling re-runs for the current
        /// selection so the highlighter appears without waiting for a change. With something
        /// tracked and no device, the selection is cleared. Other combinations need nothing.
        /// </summary>
        private void RefreshActivationCondition()
        {
            var canShow = CanShowHightlighter();
            if (_currentSelectableObject == null)
            {
                if (canShow)
                {
                    OnFocusChanged(GetCurrentSelectedGameObject(), _currentSelectableObject);
                    return;
                }
            }

            if (_currentSelectableObject != null && !canShow)
            {
                OnFocusChanged(null, _currentSelectableObject);
            }
        }

        private bool SetHighlighterOnSelectable(RectTransform highlightableTransform)
        {
            if (highlightableTransform == null || _highlighterInstance.Equals(null))
            {
                return false;
            }

            RectTransform highlighterTransform = _highlighterInstance.RectTransform;

            // Reparenting and resetting happen only when the parent changes, so repeated calls for
            // the same target just resize.
            if (highlighterTransform.parent != highlightableTransform)
            {
                // SetParent keeps world position by default, so scale, position, rotation,
                // offsets, pivot and size are reset to local defaults afterwards.
                highlighterTransform.SetParent(highlightableTransform);

                highlighterTransform.localScale = Vector3.one;
                highlighterTransform.localPosition = Vector3.zero;
                highlighterTransform.localEulerAngles = Vector3.zero;
                highlighterTransform.anchoredPosition = Vector2.zero;

                highlighterTransform.offsetMin = Vector3.zero;
                highlighterTransform.offsetMax = Vector3.zero;

                highlighterTransform.pivot = DEFAULT_PIVOT;
                highlighterTransform.sizeDelta = Vector2.zero;
            }

            UpdateHighlighterSize(highlightableTransform, highlighterTransform);

            highlighterTransform.localRotation = Quaternion.identity;

            return true;
        }

        private void UpdateHighlighterSize(RectTransform highlightableTransform, RectTransform highlighterTransform)
        {
            if (highlightableTransform == null || _highlighterInstance.Equals(null))
            {
                return;
            }
            // The parent (the target after SetHighlighterOnSelectable, or the mask while hidden)
            // supplies the size. Its local corners shifted by its rect center are symmetric about
            // zero, so the position computed below is (0, 0) and only the size varies.
            RectTransform maskRect = highlighterTransform.parent as RectTransform;

            if (maskRect != null)
            {
                maskRect.GetLocalCorners(_corners);
                Vector3 cornerCenter = maskRect.rect.center;
                for (int i = 0; i < _corners.Length; i++)
                {
                    _corners[i] -= cornerCenter;
                }
            }
            else
            {
                highlighterTransform.GetCornersInLocalSpace(highlightableTransform, _corners);
            }

            Vector2 currentPadding = _highlighterCurrentPadding;

            // Center comes from the bottom-left and top-right x and the bottom-left and top-left
            // y; size adds padding on both sides. E.g. a 200×80 parent with padding (58, 58) gives
            // a sizeDelta of (316, 196).
            float newX = (_corners[0].x + _corners[2].x) * 0.5f;
            float newY = (_corners[0].y + _corners[1].y) * 0.5f;
            float newWidth = Mathf.Abs(_corners[0].x - _corners[2].x) + currentPadding.x * 2f;
            float newHeight = Mathf.Abs(_corners[0].y - _corners[1].y) + currentPadding.y * 2f;
            Vector2 anchoredPosition = highlighterTransform.anchoredPosition; 

            //Keep localPosition
            if (anchoredPosition.x != newX || anchoredPosition.y != newY)
            {
                _newPosition.x = newX;
                _newPosition.y = newY;
                highlighterTransform.anchoredPosition = _newPosition;
            }

            //Keep sizeDelta
            Vector2 sizeDelta = highlighterTransform.sizeDelta;

            if (sizeDelta.x != newWidth || sizeDelta.y != newHeight)
            {
                _newSize.x = newWidth;
                _newSize.y = newHeight;
                highlighterTransform.sizeDelta = _newSize;
            }
        }

        private void HideHighlighter()
        {
            if (_highlighterInstance == null || _highlighterInstance.Equals(null))
            {
                return;
            }

            // Hiding only moves the highlighter back under the mask with its local values kept;
            // nothing here disables the image or object. Without a mask it stays where it is.
            if (_maskTransform != null)
            {
                _highlighterInstance.RectTransform.SetParent(_maskTransform, false);
            }
        }

        private RectTransform GetHighlightableFromFocus(GameObject focus)
        {
            // A provider returning a RectTransform overrides the focused object's own; one
            // returning null falls back to it.
            var visualFeedbackProvider = focus.GetComponentNoAlloc<IUIAlternativeHighlightable>();
            if (visualFeedbackProvider != null)
            {
                var customFocusTransform = visualFeedbackProvider.GetHighlightable();
                if (customFocusTransform != null)
                {
                    return customFocusTransform;
                }
            }

            return focus.transform as RectTransform;
        }
    }
}
