using UnityEngine;
using UnityEngine.Events;

namespace Drasario.CoreUI
{
    /// <summary>
    /// Class that is observing <see cref="Tab"/> animation for display and hide.
    /// This component must be placed with an Animator component on the ToggableObject to work properly.
    /// The tab ToggableObject has to be set in their inspector. This reference is used to notify the task is finished.
    /// </summary>
    public class TabToggableObjectTransitions : MonoBehaviour
    {
        #region Serialized fields
        [SerializeField]
        private UnityEvent _onShowAtStart = new UnityEvent();

        [SerializeField]
        private UnityEvent _onShowTransition = new UnityEvent();

        [SerializeField]
        private UnityEvent _onHideTransition = new UnityEvent();
        #endregion

        private Tab _showingTab;
        private Tab _hidingTab;

        #region Animations states

        /// <summary>
        /// A finished animation without a pending show is ignored.
        /// </summary>
        public void OnTransitionShowFinished()
        {
            //This method could be called while the transition event comes from other object
            if(_showingTab != null)
            {
                // The field is cleared before the callback, so a re-entrant call finds nothing
                // pending.
                Tab tab = _showingTab;
                _showingTab = null;
                tab.OnTransitionShowFinished();
            }
        }

        public void OnTransitionHideFinished()
        {
            if (_hidingTab != null)
            {
                Tab tab = _hidingTab;
                _hidingTab = null;
                tab.OnTransitionHideFinished();
            }
        }
        #endregion

        internal void CallShowAtStartEvent()
        {
            if(_onShowAtStart != null)
            {
                _onShowAtStart.Invoke();
            }
        }

        internal void CallShowTransitionEvent(Tab showingTab)
        {
            // Serialized events are created by default, so normally the tab is recorded and the
            // animation must call back later.
            if(_onShowTransition != null)
            {
                _showingTab = showingTab;
                _onShowTransition.Invoke();
            }
            else
            {
                _showingTab = null;
                showingTab.OnTransitionShowFinished();
            }
        }

        internal void CallHideTransitionEvent(Tab hidingTab)
        {
            if(_onHideTransition != null)
            {
                _hidingTab = hidingTab;
                _onHideTransition.Invoke();
            }
            else
            {
                _hidingTab = null;
                hidingTab.OnTransitionHideFinished();
            }
        }

        private void OnDestroy()
        {
            _showingTab = null;
            _hidingTab = null;
        }
    }
}
