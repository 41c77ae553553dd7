using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.CoreUI.Popup;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Drasario.CoreUI.Inputs.Remapping
{
    /// <summary>
    /// <para>Provide methods of conflict resolution and remap validations</para>
    /// </summary>
    [UseVisualElements]
    public class RemapKeyValidator : MonoBehaviour
    {
        [Tooltip("The list of forbidden paths for this remapping.")]
        [SerializeField] private List<string> _forbiddenControlPaths;

        [Tooltip("List of action that should not be tested for conflict in the same InputActionAsset")]
        [SerializeField] private List<InputActionReference> _nonConflictingActions;

        /// <summary>
        /// Always added to the inspector-configured forbidden paths in Start.
        /// </summary>
        private static readonly IEnumerable<string> FORBIDDEN_KEYS = new ReadOnlyCollection<string>(new List<string>()
        {
            "<keyboard>/anyKey"
        });

        /// <summary>
        /// <para>The method called to search for the conflicting action, is overridable</para>
        /// <para>Returns True if the conflicting action is found</para>
        /// <para>This method can route the code to the <see cref="AcceptOverride"/></para>
        /// </summary>
        public bool TryGetConflictingAction(
            InputActionRebindingExtensions.RebindingOperation rebindOperation,
            out InputAction conflictingAction,
            out InputBinding conflictingBinding,
            out int bindingIndex)
        {
            // Only actions from the rebound action's own map are checked; other maps in the asset
            // never conflict.
            foreach (InputAction action in GetAllActionInReferencedActionAsset(rebindOperation.action))
            {
                // The first conflicting binding in action order is reported; later conflicts are
                // not looked for.
                if (ShouldCheckForConflict(action))
                {
                    if (TryGetConflictingBinding(rebindOperation, action, out conflictingBinding,
                            out bindingIndex))
                    {
                        conflictingAction = action;

                        return true;
                    }
                }
            }

            conflictingAction = null;
            conflictingBinding = default;
            bindingIndex = -1;

            return false;
        }


        /// <summary>
        /// <para>Launch a <see cref="PopupResult"/> to ask the player if they accept the binding override.</para>
        /// </summary>
        /// <param name="conflictingAction"></param>
        /// <param name="conflictingBinding"></param>
        /// <param name="conflictingBindingIndex"></param>
        /// <returns></returns>
        public virtual async Task<bool> AcceptOverride(InputAction conflictingAction, InputBinding conflictingBinding,
            int conflictingBindingIndex)
        {
            IDrasarioLogger.Log<CoreUITags.Inputs.Remapping>($"remapping conflict {conflictingBinding.effectivePath}");

            SystemPopupParameters systemPopupParameters =
                new SystemPopupParameters
                {
                    _message = $"Conflict detected with {conflictingAction.name}. Do you want to overwrite it?"
                };


            return await PopupManager.Instance.RequestPopup<SystemPopup>(systemPopupParameters) ==
                   PopupResult.Accept;
        }

        /// <summary>
        /// <para>Launch an error popup to prevent from remapping on certain control path.</para>
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public virtual async Task<bool> AcceptPathIsForbidden(string path)
        {
            // Informational only; the result is always true, so the caller never keeps a forbidden
            // path.
            await PopupManager.Instance.ShowSystemPopup(SystemPopupLevel.Info, 0,
                $"Control {path} is invalid for this action.");

            return true;
        }

        /// <summary>
        /// <para>Check against the forbidden path</para>
        /// </summary>
        /// <param name="rebindOperation"></param>
        /// <returns>True if the path is forbidden</returns>
        public bool PathIsForbidden(InputActionRebindingExtensions.RebindingOperation rebindOperation)
        {
            foreach (string forbiddenPath in _forbiddenControlPaths)
            {
                // The InputControlPath.MatchesPrefix checks for hierarchies. InputControlPath.Matches checks if the exact path match.
                if (InputControlPath.MatchesPrefix(forbiddenPath, rebindOperation.selectedControl))
                {
                    return true;
                }
            }

            return false;
        }

        private void Start()
        {
            InitializeEscapePaths();
        }

        private void InitializeEscapePaths()
        {
            // Runs each Start, so the list grows with a repeated entry if Start were ever called
            // again on the same list.
            _forbiddenControlPaths.AddRange(FORBIDDEN_KEYS);
        }

        private bool ShouldCheckForConflict(InputAction inputAction)
        {
            foreach (InputActionReference nonConflictingAction in _nonConflictingActions)
            {
                // Excluded actions are compared by id after resolving through the input manager,
                // so runtime copies of a referenced action still match.
                if (((IInputManager)InputManager.Instance)
                    .TryGetAction(nonConflictingAction, out InputAction action) &&
                    action.id == inputAction.id)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// <para>Determines if a remapping of the originalBinding onto the _selectedControl by the rebindOperation to the inputAction is conflicting.</para>
        /// <para>The bindingIndex parameter is set to the index of the conflicting binding if there is one and the method returns true. If there is no conflict, the method returns false and bindingIndex is set to -1.</para>
        /// </summary>
        private bool TryGetConflictingBinding(InputActionRebindingExtensions.RebindingOperation rebindOperation,
            InputAction inputAction, out InputBinding conflictingBinding, out int bindingIndex)
        {
            // The action being rebound is skipped so it never conflicts with its own current
            // binding.
            if (rebindOperation.action == inputAction)
            {
                // Ignore if the action is the same as the action that is currently rebound
            }
            else
            {
                for (var index = 0; index < inputAction.bindings.Count; index++)
                {
                    InputBinding binding = inputAction.bindings[index];

                    if (BindingConflicts(binding, rebindOperation.selectedControl))
                    {
                        conflictingBinding = binding;
                        bindingIndex = index;

                        return true;
                    }
                }
            }

            conflictingBinding = default(InputBinding);
            bindingIndex = -1;

            return false;
        }

        /// <summary>
        /// <para>Returns true if the <see cref="InputBinding.effectivePath"/> of an input binding matches the path of a control. False otherwise.</para>
        /// </summary>
        /// <param name="binding">The input binding to compare with the <see cref="InputControl"/> </param>
        /// <param name="selectedControl">The input control to compare with the <see cref="InputBinding"/></param>
        /// <returns></returns>
        private bool BindingConflicts(InputBinding binding, InputControl selectedControl)
        {
            // Bindings with an empty effective path, such as ones cleared by an accepted override,
            // never conflict.
            return !string.IsNullOrEmpty(binding.effectivePath) &&
                   InputControlPath.Matches(binding.effectivePath, selectedControl);
        }

        /// <summary>
        /// <para>Returns a list of all <see cref="InputAction"/> within the <see cref="InputActionMap"/> that contains the given <see cref="InputAction"/> out of the same <see cref="InputActionAsset"/> that contains the given <see cref="InputAction"/></para>
        /// </summary>
        /// <param name="action"></param>
        /// <param name="sameMapAsAction"></param>
        /// <returns></returns>
        private List<InputAction> GetAllActionInReferencedActionAsset(InputAction action,
            bool sameMapAsAction = false)
        {
            // The sameMapAsAction flag is not read; only the action's own map is ever returned.
            List<InputAction> matchingActions = new List<InputAction>();
            foreach (var actionMap in action.actionMap.asset.actionMaps)
            {
                if (actionMap != action.actionMap)
                    continue;

                matchingActions.AddRange(actionMap.actions);
            }

            return matchingActions;
        }
    }
}
