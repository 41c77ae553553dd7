/*
 * Represents one selectable entry whose toggable object is shown while it is selected. A TabGroup
 * registers the tab and drives it through SetSelectionState, and Select only routes back to the
 * group's SetCurrentTab. When the group uses transitions, showing enables the object at once and
 * starts the show animation through TabToggableObjectTransitions. Hiding instead waits for that
 * component to call OnTransitionHideFinished before the object is deactivated. Separate
 * UnityEvents fire for selection and unselection, and each has one variant for the initial reset
 * and one for later changes.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Scripting;

namespace Drasario.CoreUI
{
    /// <summary>
    /// Tabs are components used by a <see cref="TabGroup"/> that represents a selectable item. They must be registered by a <see cref="TabGroup"/> in order to work.
    /// </summary>
    public class Tab : MonoBehaviour
    {
        #region Serialized fields
        [SerializeField]
        private GameObject _toggableObject = null;

        [SerializeField]
        private TabToggableObjectTransitions _toggableObjectTransitions = null;

        [SerializeField]
        private UnityEvent _onSelectedAtStart = new UnityEvent();

        [SerializeField]
        private UnityEvent _onSelectedAtChange = new UnityEvent();

        [SerializeField]
        private UnityEvent _onUnselectedAtStart = new UnityEvent();

        [SerializeField]
        private UnityEvent _onUnselectedAtChange = new UnityEvent();
        #endregion

        /// <summary>
        /// Holds the last applied selection state; it is compared with each new request so that
        /// repeated requests are ignored.
        /// </summary>
        private bool _selected;
        /// <summary>
        /// Set by RegisterTabGroup and cleared by UnregisterTabGroup or OnDestroy. While it is
        /// null, Select logs an error and SetSelectionState does nothing.
        /// </summary>
        private TabGroup _tabGroup;

        public GameObject ToggableObject { get { return _toggableObject; } }

        #region Animations states

        [Preserve]
        public void OnTransitionShowFinished()
        {
            //Nothing to do
        }

        /// <summary>
        /// Called back by TabToggableObjectTransitions when the hide animation ends. In transition
        /// mode, this is where an unselected tab's object is finally deactivated.
        /// </summary>
        [Preserve]
        public void OnTransitionHideFinished()
        {
            if (_toggableObject != null)
            {
                EnableObject(false);
            }
        }

        #endregion

        #region Selector

        /// <summary>
        /// Selects this tab in its registered <see cref="TabGroup"/>.
        /// </summary>
        [Preserve]
        public void Select()
        {
            // An unregistered tab cannot be selected, because the group holds the current index
            // and applies the change to every tab.
            if (!IsTabGroupRegistered())
            {
                Common.IDrasarioLogger.LogError<CoreUITags>("No tabGroup registered.");
                return;
            }

            _tabGroup.SetCurrentTab(this);
        }
        #endregion

        public bool IsTabGroupRegistered()
        {
            return _tabGroup != null;
        }

        public void EnableObject(bool active)
        {
            if (_toggableObject == null)
            {
                Common.IDrasarioLogger.LogError<CoreUITags>("No ToggableUI.");
                return;
            }

            _toggableObject.SetActive(active);
        }

        private void OnDestroy()
        {
            _tabGroup = null;
        }

        internal void RegisterTabGroup(TabGroup tabGroup)
        {
            _tabGroup = tabGroup;
        }

        internal void UnregisterTabGroup()
        {
            _tabGroup = null;
        }

        /// <summary>
        /// isStart is true when TabGroup.ResetSelection initializes the group, and it forces the
        /// state to be applied even when it is unchanged. UpdateSelection calls this with false on
        /// every non-current tab each time, so tabs that are already unselected return early and
        /// their unselect events fire only once.
        /// </summary>
        internal void SetSelectionState(bool selected, bool isStart)
        {
            //Do not update if selection hasn't changed (except during start)
            if ((!isStart && _selected == selected) || _tabGroup == null)
                return;
            _selected = selected;

            if (_toggableObject != null)
            {
                if (!_tabGroup.UseTransition)
                {
                    EnableObject(_selected);
                }
                else
                {
                    //If selected, we need to enable object and start animation, else animation is triggering disable after finished
                    if (_selected)
                    {
                        EnableObject(_selected);

                        if (isStart)
                        {
                            CallShowAtStartEvent();
                        }
                        else
                        {
                            CallShowTransitionEvent();
                        }
                    }
                    else
                    {
                        if (isStart)
                        {
                            //Skip HideTransition and directly disable if no animation play at start
                            EnableObject(false);
                        }
                        else
                        {
                            CallHideTransitionEvent();
                        }
                    }
                }
            }

            // The events depend on the requested state and on isStart, and they fire even when no
            // toggable object is set.
            if (selected)
            {
                if (isStart)
                {
                    _onSelectedAtStart.Invoke();
                }
                else
                {
                    _onSelectedAtChange.Invoke();
                }
            }
            else
            {
                if (isStart)
                {
                    _onUnselectedAtStart.Invoke();
                }
                else
                {
                    _onUnselectedAtChange.Invoke();
                }
            }
        }

        private void CallShowAtStartEvent()
        {
            if (_toggableObjectTransitions != null)
            {
                _toggableObjectTransitions.CallShowAtStartEvent();
            }
        }

        private void CallShowTransitionEvent()
        {
            if (_toggableObjectTransitions != null)
            {
                _toggableObjectTransitions.CallShowTransitionEvent(this);
            }
        }

        private void CallHideTransitionEvent()
        {
            if (_toggableObjectTransitions != null)
            {
                _toggableObjectTransitions.CallHideTransitionEvent(this);
            }
        }

        /// <summary>
        /// Replacing the object does not change the active state of either the old or the new
        /// object; the next selection change applies to the new one.
        /// </summary>
        protected void SetToggableObject(GameObject toggableObject)
        {
            _toggableObject = toggableObject;
        }
    }
}
