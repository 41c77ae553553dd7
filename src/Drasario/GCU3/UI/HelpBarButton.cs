/*
 * Displays the input prompts of a help bar and relays their use. HelpBarButtonsContainer keeps a
 * growing pool of HelpBarButton clones: ShowButtons creates any missing ones, activates one per
 * HelpBarElement in list order and deactivates the rest. Activate binds a button to the matching
 * action of a player's input, so performing that action, or pressing the button on screen, raises
 * ActionJustPerformed, which the container forwards as ButtonActionJustPerformed. An on-screen
 * press also turns the action name into a UI event sent to the current menu handler's object.
 * Highlights are toggled by element id.
 */
using System;
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI.Input;
using Drasario.GCU3.Tools;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Scripting;

namespace Drasario.GCU3.UI
{
    /// <summary>
    /// Represents a single button in the HelpBar display system.
    /// This component handles the display and interaction of a help bar button.
    /// </summary>
    public sealed class HelpBarButton : MonoBehaviour
    {
        [SerializeField]
        private LocalizedTextMeshPro _titleLocalizedText = null;
        
        [SerializeField]
        private InputActionSprite _inputActionSprite = null;
        
        [SerializeField]
        private InputFeedbacksHandler _inputFeedbacksHandler = null;

        [SerializeField]
        private EventOnActivationHandler _actionHighlightActivationHandler = new EventOnActivationHandler();
        
        /// <summary>
        /// The player's action currently bound; null before Activate or when no player input was
        /// found, in which case presses do nothing.
        /// </summary>
        private InputAction _inputAction = null;
        /// <summary>
        /// Id of the element last passed to Activate, which the container matches when toggling a
        /// highlight.
        /// </summary>
        private UniqueId _helpBarElementUniqueId = UniqueId.Invalid;

        public UniqueId HelpBarElementUniqueId => _helpBarElementUniqueId;

        private Action<HelpBarButton> _actionJustPerformedEvent;
        /// <summary>
        /// Removing before adding keeps each handler registered once.
        /// </summary>
        public event Action<HelpBarButton> ActionJustPerformed
        {
            add
            {
                _actionJustPerformedEvent -= value;
                _actionJustPerformedEvent += value;
            }
            remove
            {
                _actionJustPerformedEvent -= value;
            }
        }
    
        [Preserve]
        public void OnButtonPressed()
        {
            // An unbound button ignores presses.
            if (_inputAction is null)
                return;
            
            // The target is the handler of the most recent menu context; with no context open, the
            // press is dropped before any event is raised.
            BaseUIHandler currentBaseUIHandler = MenuContextManager.Instance.GetLastContext()?.Handler;
            if (currentBaseUIHandler == null)
                return;

            // Listeners hear of the press even when the action name matches none of the events
            // below.
            _actionJustPerformedEvent?.Invoke(this);
            
            string actionName = _inputAction.name;
            GameObject targetGameObject = currentBaseUIHandler.gameObject;
            TryExecuteAction(in actionName, in targetGameObject);
        }
        
        /// <summary>
        /// Performing the bound action from a device reports the same event as an on-screen press,
        /// but sends no UI event.
        /// </summary>
        private void OnActionPerformed(InputAction.CallbackContext context)
        {
            _actionJustPerformedEvent?.Invoke(this);
        }
        
        /// <summary>
        /// When activated, bind with the right player's action and setup text and sprites.
        /// </summary>
        public void Activate(in HelpBarElement helpBarElement, int playerIndex = 0)
        {
            // A null element is logged and leaves the button's id, visibility and binding as they
            // were.
            if (helpBarElement == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("HelpBarElement is null");
                return;
            }

            _helpBarElementUniqueId = helpBarElement.UniqueId;
            gameObject.SetActive(true);

            var playerInput = PlayerInput.GetPlayerByIndex(playerIndex);

            // The previous action is unhooked before rebinding, so a reused button does not report
            // for both its old and new actions.
            if (_inputAction is not null)
            {
                _inputAction.performed -= OnActionPerformed;
            }

            // With no player input at that index, the button still shows its title and sprite, but
            // presses are ignored and no feedback is bound.
            if(playerInput == null)
            {
                IDrasarioLogger.LogWarning<GCU3Tags.UI>($"No PlayerInput for player {playerIndex}, help bar action not bound");
                _inputAction = null;
                _inputFeedbacksHandler.RemoveActionReference();
            }
            else
            {
                // The action is looked up by id in this player's own action set, so the prompt
                // follows the given player rather than the shared reference.
                _inputAction = playerInput.actions.FindAction(helpBarElement.ActionReference.action.id);

                _inputAction.performed += OnActionPerformed;
                _inputFeedbacksHandler.SetActionReference(in _inputAction);
            }

            // title.
            _titleLocalizedText.SetUniqueId(helpBarElement.TitleLocalizedString.Identifier);
            // action sprite.
            _inputActionSprite.UpdateActionReference(helpBarElement.ActionReference);
        }
        
        /// <summary>
        /// When desactivated, unbound with the player's action.
        /// </summary>
        public void Desactivate()
        {
            // Hides the button and detaches its feedback; the action subscription and element id
            // stay until the next Activate or destruction.
            gameObject.SetActive(false);
            _inputFeedbacksHandler.RemoveActionReference();
        }

        public void EnableActionHighlight(in bool enable)
        {
            _actionHighlightActivationHandler?.Activate(in enable);
        }

        private static BaseEventData GetBaseEventData()
        {
            return new BaseEventData(EventSystem.current);
        }

        /// <summary>
        /// Method responsible for making the link between the action name and the execution of the right callbacks.
        /// </summary>
        private static bool TryExecuteAction(in string inputActionName, in GameObject gameObjectToSendEvent)
        {
            // Maps an action name to its UI event, delivered to the first object, from the target
            // up through its parents, that handles it; for example "Cancel" reaches the nearest
            // cancel handler. Any other name sends nothing and returns false.
            BaseEventData eventData = GetBaseEventData();
            switch (inputActionName)
            {
                case "Cancel":
                {
                    ExecuteEvents.ExecuteHierarchy(gameObjectToSendEvent, eventData, ExecuteEvents.cancelHandler);
                    return true;
                }
                case "AlternativeMenu":
                {
                    ExecuteEvents.ExecuteHierarchy(gameObjectToSendEvent, eventData, ExecuteDrasarioEvents.alternativeMenuHandler);
                    return true;
                }
                case "AlternativeMenu2":
                {
                    ExecuteEvents.ExecuteHierarchy(gameObjectToSendEvent, eventData, ExecuteDrasarioEvents.alternativeMenu2Handler);
                    return true;
                }
                case "AlternativeMenu3":
                {
                    ExecuteEvents.ExecuteHierarchy(gameObjectToSendEvent, eventData, ExecuteDrasarioEvents.alternativeMenu3Handler);
                    return true;
                }
                case "AlternativeMenu4":
                {
                    ExecuteEvents.ExecuteHierarchy(gameObjectToSendEvent, eventData, ExecuteDrasarioEvents.alternativeMenu4Handler);
                    return true;
                }
                case "AlternativeAxisRight":
                {
                    ExecuteEvents.ExecuteHierarchy(gameObjectToSendEvent, eventData, ExecuteDrasarioEvents.alternativeAxisRightHandler);
                    return true;
                }
                case "AlternativeAxisLeft":
                {
                    ExecuteEvents.ExecuteHierarchy(gameObjectToSendEvent, eventData, ExecuteDrasarioEvents.alternativeAxisLeftHandler);
                    return true;
                }
                case "Page Next":
                {
                    ExecuteEvents.ExecuteHierarchy(gameObjectToSendEvent, eventData, ExecuteDrasarioEvents.PageNextHandler);
                    return true;
                }
                case "PagePrevious":
                {
                    ExecuteEvents.ExecuteHierarchy(gameObjectToSendEvent, eventData, ExecuteDrasarioEvents.PagePreviousHandler);
                    return true;
                }
                default:
                    return false;
            }
        }

        private void OnDestroy()
        {
            // The action belongs to the player's input, so the callback is removed here before
            // listeners are dropped.
            if (_inputAction != null)
            {
                _inputAction.performed -= OnActionPerformed;
                _inputAction = null;
            }

            _actionJustPerformedEvent = null;
        }
    }
    
    /// <summary>
    /// Manages a collection of HelpBarButton instances, handling their lifecycle and state.
    /// This component is responsible for instantiating, reusing, and updating HelpBarButton objects.
    /// </summary>
    public class HelpBarButtonsContainer : MonoBehaviour
    {
        [SerializeField]
        private RectTransform _gameObjectsContainer = null;
        
        [SerializeField]
        private HelpBarButton _gameObjectPrefab = null;
        
        /// <summary>
        /// Pool of spawned buttons, created on the first ShowButtons and only ever grown; index i
        /// holds the button for element i.
        /// </summary>
        private List<HelpBarButton> _buttonsPool;
        
        private Action<HelpBarButton> _buttonActionJustPerformedEvent;
        public event Action<HelpBarButton> ButtonActionJustPerformed
        {
            add
            {
                _buttonActionJustPerformedEvent -= value;
                _buttonActionJustPerformedEvent += value;
            }
            remove
            {
                _buttonActionJustPerformedEvent -= value;
            }
        }
        
        /// <summary>
        /// Every spawned button reports through this handler, so listeners subscribe once on the
        /// container instead of per button.
        /// </summary>
        private void OnButtonActionJustPerformed(HelpBarButton helpBarButton)
        {
            _buttonActionJustPerformedEvent?.Invoke(helpBarButton);
        }

        /// <summary>
        ///  Hide all Buttons GameObjects.
        /// </summary>
        public void HideButtons()
        {
            // A pool never created counts as empty.
            int listCount = _buttonsPool?.Count ?? 0;
            for (int i =  0; i < listCount; i++)
            {
                _buttonsPool[i]?.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Create the missing buttons, activate one button per help bar element and deactivate the others.
        /// </summary>
        public void ShowButtons(in IReadOnlyList<HelpBarElement> helpBarElements)
        {
            // The pool size is read before creating buttons, so only buttons that existed
            // beforehand can be deactivated. Example: a pool of 5 with 3 elements activates 0 to 2
            // and deactivates 3 and 4; a pool of 2 with 4 elements creates two, activates all four
            // and deactivates none.
            int listCount = _buttonsPool?.Count ?? 0;
            
            int dataCount = helpBarElements.Count;
            TryInstantiateButtons(in dataCount);
            
            // Update actions.
            for (int i = 0; i < dataCount; i++)
            {
                var button = _buttonsPool[i];
                var data = helpBarElements[i];

                if (button is null)
                    continue;
                button.Activate(in data);
            }

            // Deactivate others.
            for (int i = dataCount; i < listCount; i++)
            {
                _buttonsPool[i]?.Desactivate();
            }
        }
        
        /// <summary>
        /// Enable or disable the highlight of the active button bound to the given help bar element.
        /// </summary>
        public void EnableActionHighlight(in UniqueId helpBarElementUniqueId, bool enable)
        {
            // Only the first active button with that id changes; hidden buttons keep their
            // highlight state.
            int listCount = _buttonsPool?.Count  ?? 0;
            for (int i = 0; i < listCount; i++)
            {
                var button = _buttonsPool[i];
                
                if(button != null && button.gameObject.activeSelf && button.HelpBarElementUniqueId == helpBarElementUniqueId)
                {
                    button.EnableActionHighlight(in enable);
                    return;
                }
            }
        }
        
        /// <summary>
        /// Disable the highlight of every button.
        /// </summary>
        public void DisableAllActionHighlights()
        {
            // Unlike enabling, this also reaches hidden buttons.
            int listCount = _buttonsPool?.Count  ?? 0;
            for (int i = 0; i < listCount; i++)
            {
                var button = _buttonsPool[i];
                if (button is null)
                    continue;
                button.EnableActionHighlight(false);
            }
        }
        
        private bool TryInstantiateButtons(in int dataCount)
        {
            // Created lazily, sized for the first request.
            _buttonsPool ??= new List<HelpBarButton>(dataCount);

            // Create missing gameObjects.
            for (int i = _buttonsPool.Count; i < dataCount; i++)
            {
                // Creation stops at the first failure, which happens when no prefab is set, and
                // returns false.
                if (CreateNewGameObject() is null)
                    return false;
            }
            return true;
        }
        
        private HelpBarButton CreateNewGameObject()
        {
            if (_gameObjectPrefab == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("GameObjectPrefab is null on HelpBarButtonsContainer " + name + "! Can't fill with new Objects.", this);
                return null;
            }
            
            // Create a clone.
            var spawnedGameObject = Instantiate(_gameObjectPrefab);
            // Passing false keeps the prefab's local layout instead of preserving its world
            // position under the container.
            spawnedGameObject.transform.SetParent(_gameObjectsContainer, false);
            spawnedGameObject.ActionJustPerformed += OnButtonActionJustPerformed;
            
            _buttonsPool.Add(spawnedGameObject);
            return spawnedGameObject;
        }

        /// <summary>
        /// Drops the container's listeners and unhooks it from every pooled button before releasing
        /// the pool; the buttons themselves are not destroyed here.
        /// </summary>
        protected virtual void OnDestroy()
        {
            _buttonActionJustPerformedEvent = null;
            if (_buttonsPool != null)
            {
                for (int i = _buttonsPool.Count, j = 0; j < i; j++)
                {
                    HelpBarButton helpBarButton = _buttonsPool[j];
                    if (helpBarButton != null)
                    {
                        helpBarButton.ActionJustPerformed -= OnButtonActionJustPerformed;
                    }
                }
                
                _buttonsPool.Clear();
                _buttonsPool = null;
            }
        }
    }
}
