/*
 * Extends DrasarioButton so each visual selection state also raises its own UnityEvent, with extra
 * events on select and deselect. DoStateTransition applies the visuals through the base and, in
 * play mode, invokes the event matching the new state. A Highlighted state while the cursor is
 * hidden is shown as Normal and raises no event. While enabled, the button listens to the custom
 * input module's mouse visibility change and refreshes its visuals when the cursor appears or
 * disappears.
 */
using Drasario.Common;
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.CoreUI
{
    public class StateFulButton : DrasarioButton
    {
        [SerializeField]
        private UnityEvent _onTransitionStateNormal = new UnityEvent();
        [SerializeField]
        private UnityEvent _onTransitionStateHighlighted = new UnityEvent();
        [SerializeField]
        private UnityEvent _onTransitionStatePressed = new UnityEvent();
        [SerializeField]
        private UnityEvent _onTransitionStateSelected = new UnityEvent();
        [SerializeField]
        private UnityEvent _onTransitionStateDisabled = new UnityEvent();
        [SerializeField]
        private UnityEvent _onSelect = new UnityEvent();
        [SerializeField]
        private UnityEvent _onDeselect = new UnityEvent();

        private InputSystemCustomUIInputModule _inputSystemCustomUIInputModule = null;

        public UnityEvent TransitionStateNormal => _onTransitionStateNormal;
        public UnityEvent TransitionStateHighlighted => _onTransitionStateHighlighted;
        public UnityEvent TransitionStatePressed => _onTransitionStatePressed;
        public UnityEvent TransitionStateSelected => _onTransitionStateSelected;
        public UnityEvent TransitionStateDisabled => _onTransitionStateDisabled;

        public UnityEvent Selected => _onSelect;
        public UnityEvent Deselected => _onDeselect;

        private void OnMouseVisibilityChanged( bool visible )
        {
            // Calls base.DoStateTransition directly, so these refreshes do not raise this class's
            // state events. Hiding the cursor drops a hover highlight to Normal; showing it
            // replays the current state, which restores Highlighted.
            if ( !visible && currentSelectionState == SelectionState.Highlighted )
            {
                base.DoStateTransition( SelectionState.Normal, true );
            }
            else if ( visible )
            {
                base.DoStateTransition( currentSelectionState, true );
            }
        }

        protected override void OnDestroy()
        {
            // RemoveAllListeners clears listeners added from code; listeners set up in the
            // Inspector stay on the serialized events.
            _onTransitionStateNormal.RemoveAllListeners();
            _onTransitionStateHighlighted.RemoveAllListeners();
            _onTransitionStatePressed.RemoveAllListeners();
            _onTransitionStateSelected.RemoveAllListeners();
            _onTransitionStateDisabled.RemoveAllListeners();
            _onSelect.RemoveAllListeners();
            _onDeselect.RemoveAllListeners();

            base.OnDestroy();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // The module is looked up on each enable and kept so OnDisable unsubscribes from the
            // same instance. When none is found, the button works without cursor-driven refreshes.
            _inputSystemCustomUIInputModule = InputSystemCustomUIInputModule.Module();

            if ( _inputSystemCustomUIInputModule != null )
            {
                _inputSystemCustomUIInputModule.MouseVisibilityChanged += OnMouseVisibilityChanged;
            }
        }

        protected override void OnDisable()
        {
            if ( _inputSystemCustomUIInputModule != null )
            {
                _inputSystemCustomUIInputModule.MouseVisibilityChanged -= OnMouseVisibilityChanged;
                _inputSystemCustomUIInputModule = null;
            }

            base.OnDisable();
        }

        protected override void DoStateTransition( SelectionState state, bool instant )
        {
            if ( state == SelectionState.Highlighted && !Cursor.visible )
            {
                // Highlighted maps to Normal only visually here; neither the Highlighted nor the
                // Normal event fires for it.
                base.DoStateTransition( SelectionState.Normal, instant );
            }
            else
            {
                base.DoStateTransition( state, instant );

                // Visuals still update outside play mode, but the events fire only while the
                // application is playing.
                if ( !Application.isPlaying )
                {
                    return;
                }

                switch ( state )
                {
                    case SelectionState.Normal:
                        _onTransitionStateNormal.SafeInvoke();
                        break;
                    case SelectionState.Highlighted:
                        _onTransitionStateHighlighted.SafeInvoke();
                        break;
                    case SelectionState.Pressed:
                        _onTransitionStatePressed.SafeInvoke();
                        break;
                    case SelectionState.Selected:
                        _onTransitionStateSelected.SafeInvoke();
                        break;
                    case SelectionState.Disabled:
                        _onTransitionStateDisabled.SafeInvoke();
                        break;
                    default:
                        // Any state outside the five listed is logged as an error instead of
                        // raising an event.
                        IDrasarioLogger.LogError<CoreUITags>( GetType().ToString(), "Unknown state " + state, null );
                        break;
                }
            }
        }

        public override void OnDeselect( BaseEventData eventData )
        {
            base.OnDeselect( eventData );

            // Listeners run after the base deselect handling has finished.
            _onDeselect.Invoke();
        }

        public override void OnSelect( BaseEventData eventData )
        {
            base.OnSelect( eventData );

            // Listeners run after the base select handling has finished.
            _onSelect.Invoke();
        }
    }
}
