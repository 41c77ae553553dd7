/*
 * Adds show/hide state, UI enabling and pause handling to BaseUIHandler. Show and Hide go through
 * EnableUI, which activates or deactivates child objects and enters or leaves focus only when the
 * enabled state really changes. They raise MenuShown or MenuHidden only when switching from the
 * opposite state. On enable, a menu that has not yet been shown or hidden follows
 * _defaultBehaviourOnEnable; on disable, a shown menu is hidden and unregistered from
 * PauseManager.
 */
using Drasario.Common;
using Drasario.Core.Inputs;
using System;
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.Core.UI
{
    public class IMenu : BaseUIHandler, IPausable, ISerializationCallbackReceiver
    {
        [Header("IMenu")]
        [Tooltip("Decide whether or not the menu is displayed on activation (Show or Hide), or stays hidden until further notice.")]
        [SerializeField]
        protected MenuEnableBehaviour _defaultBehaviourOnEnable = MenuEnableBehaviour.Show;

        [SerializeField]
        private Canvas _canvas = null;

        [SerializeField]
        private ISelectableHandler _selectableHandler = null;

        public enum MenuEnableBehaviour
        {
            Hide,
            Show
        }

        private bool _paused = false;

        /// <summary>
        /// Null until EnableUI first runs; OnEnable applies the default behaviour only in that
        /// state, and Enabled reads null as false.
        /// </summary>
        private bool? _enabled = null;
        /// <summary>
        /// Null before the first Show or Hide, so that first call raises no MenuShown or MenuHidden
        /// event.
        /// </summary>
        private bool? _showed = null;
        private bool _isCanvasLookedUp = false;

        #region Events
        private Action _menuShownEvent = null;
        public event Action MenuShown
        {
            add
            {
                _menuShownEvent -= value;
                _menuShownEvent += value;
            }
            remove => _menuShownEvent -= value;
        }

        private Action _menuHiddenEvent = null;
        public event Action MenuHidden
        {
            add
            {
                _menuHiddenEvent -= value;
                _menuHiddenEvent += value;
            }
            remove => _menuHiddenEvent -= value;
        }

        private Action _uiEnabledEvent = null;
        public event Action UIEnabled
        {
            add
            {
                _uiEnabledEvent -= value;
                _uiEnabledEvent += value;
            }
            remove => _uiEnabledEvent -= value;
        }

        private Action _uiDisabledEvent = null;
        public event Action UIDisabled
        {
            add
            {
                _uiDisabledEvent -= value;
                _uiDisabledEvent += value;
            }
            remove => _uiDisabledEvent -= value;
        }
        #endregion Events

        public bool Enabled
        {
            get
            {
                return _enabled ?? false;
            }
        }

        public Canvas Canvas { get { return _canvas; } }

        [UnityEngine.Scripting.Preserve]
        public virtual void Show()
        {
            EnableUI(true);

            // Example: with default Hide, OnEnable's Hide sets false with no event; a later Show
            // finds false and raises MenuShown; a second Show finds true and raises nothing.
            bool? prevShow = _showed;

            _showed = true;

            // First time show is called !!! Important with MenuEnableBehaviour set to hidden
            if (prevShow.HasValue && prevShow.Value == false)
            {
                _menuShownEvent?.Invoke();
            }
        }

        [UnityEngine.Scripting.Preserve]
        public virtual void Hide()
        {
            EnableUI(false);

            bool? prevShow = _showed;

            _showed = false;

            // First time hide is called !!! Important with MenuEnableBehaviour set to hidden
            if (prevShow.HasValue && prevShow.Value == true)
            {
                _menuHiddenEvent?.Invoke();
            }
        }

        [UnityEngine.Scripting.Preserve]
        public virtual void EnableUI(bool enable)
        {
            // Enabling while already enabled does nothing. Disabling always deactivates children,
            // but OnFocusExit and UIDisabled follow only a real enabled-to-disabled change; a
            // first Hide from the null state raises neither.
            bool prevEnabled = Enabled;

            _enabled = enable;

            if (enable)
            {
                if (!prevEnabled)
                {
                    SetChildrenActive(true);
                    OnFocusEnter();

                    _uiEnabledEvent?.Invoke();
                }
            }
            else
            {
                SetChildrenActive(false);
                if (prevEnabled)
                {
                    OnFocusExit();

                    _uiDisabledEvent?.Invoke();
                }
            }
        }

        protected void LookForCanvas()
        {
            // Searched once: children first, including inactive ones, then parents; the flag stays
            // set even when no canvas is found.
            if (!_isCanvasLookedUp)
            {
                _isCanvasLookedUp = true;

                _canvas = GetComponentInChildren<Canvas>(true);
                if (_canvas == null)
                {
                    _canvas = GetComponentInParent<Canvas>(true);
                }
            }
        }

        public override GameObject GetFirstSelectable()
        {
            // The selectable handler's choice is used only if IsNotNullAndSelectable accepts it;
            // otherwise the serialized default applies.
            if (_selectableHandler != null)
            {
                Selectable firstSelectable = _selectableHandler.GetFirstSelectable();

                if (IsNotNullAndSelectable(firstSelectable))
                {
                    return firstSelectable.gameObject;
                }
            }

            return base.GetFirstSelectable();
        }

        protected override void Awake()
        {
            base.Awake();

            // A canvas assigned in the inspector skips the lookup.
            _isCanvasLookedUp = _canvas != null;
        }

        protected override void Start()
        {
            base.Start();

            LookForCanvas();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Pause state is reset on each enable rather than carried over from before the
            // disable.
            _paused = false;

            LookForCanvas();

            // Check in case Show or Hide has been called before enable
            if (_enabled == null)
            {
                switch (_defaultBehaviourOnEnable)
                {
                    case MenuEnableBehaviour.Hide:
                        Hide();
                        break;
                    case MenuEnableBehaviour.Show:
                        Show();
                        break;
                    default:
                        throw new ArgumentException();
                }
            }

            // Registration comes after the default show/hide; OnDisable unregisters.
            PauseManager.Instance.RegisterPausable(this);
        }

        protected override void OnDisable()
        {
            if (PauseManager.HasInstance)
            {
                PauseManager.Instance.UnregisterPausable(this);
            }

            // If the menu is disabled by the game and it was shown, the visual flow stops without
            // that method call.
            if (_showed != null && _showed.Value)
            {
                Hide();
            }

            base.OnDisable();
        }

        protected override void OnDestroy()
        {
            _menuShownEvent = null;
            _menuHiddenEvent = null;
            _uiEnabledEvent = null;
            _uiDisabledEvent = null;

            base.OnDestroy();
        }

        public void OnGamePaused()
        {
            // The flag makes repeated pause or resume notifications call OnPause only on an actual
            // change.
            if (!_paused)
            {
                OnPause(true);

                _paused = true;
            }
        }

        public void OnGameResumed()
        {
            if (_paused)
            {
                OnPause(false);

                _paused = false;
            }
        }

        public bool IsPaused()
        {
            return _paused;
        }

        protected virtual void OnGamePaused(bool paused) { }

        protected virtual void OnPause(bool paused) { }

        protected virtual void SetChildrenActive(bool value)
        {
            // Equals(null) is true for a destroyed Unity object, so children are not touched after
            // destruction.
            if (this.Equals(null) == false)
            {
                Drasario.Common.GameObjectExtensions.EnableChildren(this.gameObject, value);
            }
        }

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // In case default behavior on enable value has been corrupted
            if (_defaultBehaviourOnEnable != MenuEnableBehaviour.Hide && _defaultBehaviourOnEnable != MenuEnableBehaviour.Show)
            {
                Debug.LogWarning("Unknown _defaultBehaviourOnEnable value, set to Show");
                _defaultBehaviourOnEnable = MenuEnableBehaviour.Show;
            }
        }
    }
}
