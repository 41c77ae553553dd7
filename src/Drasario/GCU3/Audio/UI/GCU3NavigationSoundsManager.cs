/*
 * Plays UI sounds for hover, keyboard or gamepad navigation, submit and menu cancel. It listens to
 * the custom UI input module, the submit input action and the menu context manager. Start only
 * subscribes to GameModeStarted; the first game mode to start unsubscribes that handler and calls
 * InitializeEvents, which hooks the others, so no UI sound plays before a game mode has started.
 * Each handler filters through SelectableSoundsDisabler and interactability, then asks
 * UISoundManagerFMOD to play the configured action if that manager exists. OnDestroy undoes each
 * subscription it can reach.
 */
using Drasario.Common;
using Drasario.Core.Audio;
using Drasario.Core.Audio.FMOD;
using Drasario.Core.Game;
using Drasario.Core.Inputs;
using Drasario.Core.UI;
using Drasario.CoreUI.Audio;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace Drasario.GCU3.Audio.UI
{
    public sealed class GCU3NavigationSoundsManager : IGenericManager<GCU3NavigationSoundsManager>
    {
        [SerializeField]
        private UISoundAction _navigationSoundAction = UISoundAction.Navigation;

        [SerializeField]
        private UISoundAction _submitSoundAction;
        [SerializeField]
        private UISoundAction _hoverSoundAction = UISoundAction.Hover;
        [SerializeField]
        private UISoundAction _pressSoundAction;
        [SerializeField]
        private UISoundAction _cancelSoundAction = UISoundAction.Back;

        private InputSystemCustomUIInputModule _inputModule;
        private Selectable _lastSelectable;

        private InputAction _submitInputAction;

        /// <summary>
        /// An object without a Selectable counts as interactable; only a Selectable with
        /// interactable turned off is rejected.
        /// </summary>
        private static bool IsNonInteractable(GameObject obj)
        {
            Selectable selectableComponent = obj.GetComponent<Selectable>();
            return selectableComponent != null && !selectableComponent.interactable;
        }

        private void OnGameModeStarted(IGameMode gameMode)
        {
            // This runs only once: unsubscribing first means later game modes do not hook the
            // handlers a second time.
            GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            InitializeEvents();
        }

        private void OnPointedGameObjectChangedEvent(GameObject lastGO, GameObject newGO)
        {
            if (newGO != null)
            {
                // The pointer may be over a child such as a label, so the search climbs to the
                // nearest Selectable ancestor.
                Selectable newSelectable = FindCorrespondingSelectable(newGO);

                // Comparing against _lastSelectable keeps moves between children of the same
                // Selectable silent.
                if (newSelectable != null && newSelectable != _lastSelectable)
                {
                    // Application.isFocused blocks hover sounds while the window is in the
                    // background.
                    if (newSelectable.gameObject.activeInHierarchy && newSelectable.IsInteractable() && Application.isFocused && SelectableSoundsDisabler.IsHoverSoundAlowed(newSelectable.gameObject))
                    {
                        UISoundManagerFMOD.Instance?.PlayUIAction(_hoverSoundAction);
                    }
                }

                // The value is stored even when it is null. Passing over a non-selectable object
                // therefore also resets the repeat guard, so coming back plays the hover sound
                // again.
                _lastSelectable = newSelectable;
            }
            else
            {
                _lastSelectable = null;
            }
        }

        private void OnMovedOnNewSelectable(GameObject lastGO, GameObject newGO)
        {
            if (newGO != null && SelectableSoundsDisabler.IsNavigationSoundAllowed(newGO))
            {
                UISoundManagerFMOD.Instance?.PlayUIAction(_navigationSoundAction);
            }
        }

        private void OnSubmitPerformed(InputAction.CallbackContext callbackContext)
        {
            // The target is whatever the EventSystem has selected when submit fires, not whatever
            // the pointer is over.
            GameObject currentSelectedGameObject = EventSystem.current?.currentSelectedGameObject;
            if (currentSelectedGameObject != null && SelectableSoundsDisabler.IsSubmitSoundAllowed(currentSelectedGameObject) && !IsNonInteractable(currentSelectedGameObject))
            {
                UISoundManagerFMOD.Instance?.PlayUIAction(_pressSoundAction);
            }
        }

        private void OnMenuContextCancelled(MenuContext contextCancelled)
        {
            UISoundManagerFMOD.Instance?.PlayUIAction(_cancelSoundAction);
        }

        private void OnSelectablePressedByMouse(GameObject pressedGO)
        {
            // Uses the same guards as OnSubmitPerformed, checked on the pressed object, and plays
            // the submit action.
            if (pressedGO != null && SelectableSoundsDisabler.IsPressSoundAllowed(pressedGO) && !IsNonInteractable(pressedGO))
            {
                UISoundManagerFMOD.Instance?.PlayUIAction(_submitSoundAction);
            }
        }

        private void OnSelectablePressedByTouch(GameObject pressedGO)
        {
            if (pressedGO != null && SelectableSoundsDisabler.IsPressSoundAllowed(pressedGO) && !IsNonInteractable(pressedGO))
            {
                UISoundManagerFMOD.Instance?.PlayUIAction(_submitSoundAction);
            }
        }

        protected override void OnDestroy()
        {
            // The HasInstance checks avoid touching managers that no longer exist during teardown.
            if (GameModeManager.HasInstance)
            {
                GameModeManager.Instance.GameModeStarted -= OnGameModeStarted;
            }
            if (MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextCancelled -= OnMenuContextCancelled;
            }
            // The module and the input action are null if InitializeEvents never ran or returned
            // early, so these steps are skipped.
            if (_inputModule != null)
            {
                _inputModule.PointedGameObjectChanged -= OnPointedGameObjectChangedEvent;
                _inputModule.SelectableChanged -= OnMovedOnNewSelectable;
                _inputModule = null;
            }
            if (_submitInputAction != null)
            {
                _submitInputAction.performed -= OnSubmitPerformed;
                _submitInputAction = null;
            }

            _lastSelectable = null;

            base.OnDestroy();
        }

        /// <summary>
        /// Requires GameModeManager.Instance to exist at Start; the sound handlers are hooked
        /// later, in OnGameModeStarted.
        /// </summary>
        protected override void Start()
        {
            GameModeManager.Instance.GameModeStarted += OnGameModeStarted;
        }

        /// <summary>
        /// Each handler is hooked only when its action is not None. Since the fields are read
        /// once here, later changes to them have no effect.
        /// </summary>
        private void InitializeEvents()
        {
            // If the module is missing, nothing is hooked and the manager stays silent for the
            // rest of its life.
            _inputModule = InputSystemCustomUIInputModule.Module();
            if (_inputModule == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("EventSystem has no currentInputModule of type DrasarioStandaloneInputModule");
                return;
            }

            if (_hoverSoundAction != UISoundAction.None)
            {
                _inputModule.PointedGameObjectChanged += OnPointedGameObjectChangedEvent;
            }
            if (_navigationSoundAction != UISoundAction.None)
            {
                _inputModule.SelectableChanged += OnMovedOnNewSelectable;
            }
            if (_submitSoundAction != UISoundAction.None)
            {
                // The submit InputAction is kept so that OnDestroy can unsubscribe from the same
                // instance.
                _submitInputAction = _inputModule.submit.action;
                _submitInputAction.performed += OnSubmitPerformed;
            }
            // The cancel sound needs MenuContextManager to exist at this moment; a manager that
            // appears later is not hooked.
            if (_cancelSoundAction != UISoundAction.None && MenuContextManager.HasInstance)
            {
                MenuContextManager.Instance.ContextCancelled += OnMenuContextCancelled;
            }
        }

        private Selectable FindCorrespondingSelectable(GameObject gameObject)
        {
            // The recursion stops at the first Selectable found or at the root, and returns null
            // when no ancestor has one.
            if (gameObject == null)
            {
                return null;
            }

            Selectable selectable = gameObject.GetComponent<Selectable>();
            if (selectable != null)
            {
                return selectable;
            }

            Transform parent = gameObject.transform.parent;
            if (parent == null)
            {
                return null;
            }
            return FindCorrespondingSelectable(parent.gameObject); 
        }
    }
}
