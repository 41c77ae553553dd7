/*
 * Waiter menu that shows at most one of five positioned panels according to a
 * SimpleWaiterDisplayMode. RequestDisplayMode accepts only that type. The first request is always
 * applied; after that, a request is applied only when switching from Invisible to a visible mode.
 * A visible mode therefore stays until Hide resets the current mode to Invisible. SetNewDisplay
 * then turns on the matching panel and turns off the others.
 */
using Drasario.Common;
using Drasario.Core;
using UnityEngine;

namespace Drasario.CoreUI
{
    /// <summary>
    /// Class <see cref="SimpleWaiterMenu"/> inherits from <see cref="IWaiterMenu"/> defines a simpler created waiter menu.
    /// </summary>
    public class SimpleWaiterMenu : IWaiterMenu
    {
        /// <summary>
        /// Gets current display mode.
        /// </summary>
        public override IWaiterDisplayMode CurrentDisplayMode
        {
            get { return _currentDisplayMode; }
        }


        /// <inheritdoc cref="IWaiterMenu.RequestDisplayMode" />
        public override void RequestDisplayMode(IWaiterDisplayMode displayMode)
        {
            // Null or any other IWaiterDisplayMode implementation is rejected with an error and
            // leaves the display unchanged.
            SimpleWaiterDisplayMode simpleWaiterDisplayMode = displayMode as SimpleWaiterDisplayMode;
            if (simpleWaiterDisplayMode == null)
            {
                IDrasarioLogger.LogError<CoreTags>(GetType().Name, "Incorect parameters Type or null");
                return;
            }

            // The first request is applied whatever its mode, including Invisible.
            if (_currentDisplayMode == null)
            {
                _currentDisplayMode = simpleWaiterDisplayMode;
                SetNewDisplay(_currentDisplayMode.CurrentDisplayMode);
                return;
            }

            // Example: with BottomLeft current, a Center request is ignored; with Invisible
            // current, a Center request is shown; an Invisible request is never applied after the
            // first.
            var requestDisplayMode = simpleWaiterDisplayMode.CurrentDisplayMode;
            var currentDisplayMode = _currentDisplayMode.CurrentDisplayMode;
            // if new mode is not null, and current is, show
            if (requestDisplayMode != SimpleWaiterDisplayMode.DisplayMode.Invisible && currentDisplayMode == SimpleWaiterDisplayMode.DisplayMode.Invisible)
            {
                _currentDisplayMode = simpleWaiterDisplayMode;
                SetNewDisplay(_currentDisplayMode.CurrentDisplayMode);
            }
        }

        /// <inheritdoc cref="IWaiterMenu.Hide" />
        public override void Hide()
        {
            // reset display info
            if (_currentDisplayMode != null && _currentDisplayMode.CurrentDisplayMode != SimpleWaiterDisplayMode.DisplayMode.Invisible)
            {
                // Resetting to the shared Invisible mode lets the next visible request pass the
                // check in RequestDisplayMode; the panels are not toggled here.
                _currentDisplayMode = SimpleWaiterDisplayMode.Invisible;
            }

            // call parent
            base.Hide();
        }

        /// <summary>
        /// Any panel may be left unassigned; UpdatePanelVisibility skips null panels.
        /// </summary>
        [SerializeField]
        private GameObject _panelCenter = null;

        [SerializeField]
        private GameObject _panelBottomLeft = null;

        [SerializeField]
        private GameObject _panelBottomRight = null;

        [SerializeField]
        private GameObject _panelTopLeft = null;

        [SerializeField]
        private GameObject _panelTopRight = null;

        /// <summary>
        /// Null until the first request; Hide leaves it null in that case.
        /// </summary>
        private SimpleWaiterDisplayMode _currentDisplayMode = null;

        /// <summary>
        /// Invisible matches no panel, so every assigned panel is deactivated.
        /// </summary>
        private void SetNewDisplay(SimpleWaiterDisplayMode.DisplayMode newDisplay)
        {
            // render panel visible or not
            UpdatePanelVisibility(_panelCenter, newDisplay == SimpleWaiterDisplayMode.DisplayMode.Center);
            UpdatePanelVisibility(_panelBottomLeft, newDisplay == SimpleWaiterDisplayMode.DisplayMode.BottomLeft);
            UpdatePanelVisibility(_panelBottomRight, newDisplay == SimpleWaiterDisplayMode.DisplayMode.BottomRight);
            UpdatePanelVisibility(_panelTopLeft, newDisplay == SimpleWaiterDisplayMode.DisplayMode.TopLeft);
            UpdatePanelVisibility(_panelTopRight, newDisplay == SimpleWaiterDisplayMode.DisplayMode.TopRight);
        }

        private void UpdatePanelVisibility(GameObject panel, bool visible)
        {
            // Checks activeSelf, so a panel under an inactive parent is still set active
            // when it should be visible.
            if (panel != null && panel.activeSelf != visible)
            {
                panel.SetActive(visible);
            }
        }

        protected override void OnDestroy()
        {
            // Clears the mode so a later request would be treated as the first one.
            _currentDisplayMode = null;

            base.OnDestroy();
        }
    }
}
