/*
 * Switches a warehouse discard zone between a regular and a highlighted visual, depending on
 * whether a touch is over the zone. While enabled, each Update tests the first touch position
 * against DiscardZone in screen space, using the canvas's world camera. It then sets
 * State.Discardable or State.Normal. SetState toggles the visuals only on a real change. Disabling
 * the UI forces the Normal state and drops the cached camera.
 */
using Drasario.Core.Inputs;
using Drasario.Core.UI;

using UnityEngine;

namespace Drasario.GCU3.Game.PerformanceShop
{
    /// <summary>
    /// Manage UIWarehouseZone menu.
    /// </summary>
    public class UIWarehouseDiscardMenu : IMenu
    {
        /// <summary>
        /// State of the warehouse discard zone
        /// </summary>
        public enum State
        {
            Discardable,
            Normal
        }

        [SerializeField, HideInInspector] private RectTransform _discardZone;
        [SerializeField, HideInInspector] private RectTransform _activeTransformRegular;
        [SerializeField, HideInInspector] private RectTransform _activeTransformHighlighted;

        /// <summary>
        /// The state starts as Normal, so neither visual is toggled by this class until the state
        /// first changes.
        /// </summary>
        private State _currentState = State.Normal;
        private UnityEngine.Camera _canvasCamera;
        
        #region Properties

        public RectTransform DiscardZone { get => _discardZone; set => _discardZone = value; }
        public RectTransform ActiveTransformRegular { get => _activeTransformRegular; set => _activeTransformRegular = value; }
        public RectTransform ActiveTransformHighlighted { get => _activeTransformHighlighted; set => _activeTransformHighlighted = value; }

        /// <summary>
        /// Get current private state.
        /// </summary>
        [HideInInspector]
        public State CurrentState { get => _currentState; }

        #endregion

        #region Methods

        public override void EnableUI(bool enable)
        {
            base.EnableUI(enable);

            if (enable == false)
            {
                SetState(State.Normal);
                _canvasCamera = null;
            }
            else
            {
                // The camera is cached on enable for the screen-point test in Update.
                _canvasCamera = Canvas.worldCamera;
            }
        }

        protected override void Update()
        {

            base.Update();

            // The zone is tested only while a touch is active. When the touch ends, the last state
            // stays until the next touch or until the UI is disabled.
            if (TouchDeviceInputManager.IsTouching(true))
            {
                // Touch index 0 is used, so for a multi-touch gesture only the first touch decides
                // the state.
                bool hasHovered = RectTransformUtility.RectangleContainsScreenPoint(DiscardZone, TouchDeviceInputManager.GetTouchPosition(0), _canvasCamera);
                if (hasHovered)
                {
                    SetState(State.Discardable);
                }
                else
                {
                    SetState(State.Normal);
                }
            }
        }

        private void SetState(State state)
        {
            if (state != _currentState)
            {
                // The old visual is turned off before the new one is turned on, so for example
                // going from Normal to Discardable hides the regular transform and shows the
                // highlighted one.
                Activate(_currentState, false);
                Activate(state, true);
                _currentState = state;
            }
        }

        private void Activate(State state, bool active)
        {
            RectTransform rt = null;

            switch (state)
            {
                case State.Discardable:
                    {
                        rt = ActiveTransformHighlighted;
                    }
                    break;
                case State.Normal:
                    {
                        rt = ActiveTransformRegular;
                    }
                    break;
            }

            // A state with no transform assigned toggles nothing.
            if (rt != null)
            {
                rt.gameObject.SetActive(active);
            }
        }

        #endregion
    }
}
