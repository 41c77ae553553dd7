/*
 * A button built on TMPButton that reports its own click as a Validate placement action, and also
 * switches separate OK, Rotate and Cancel buttons on and off per action. The click listener is
 * added in OnEnable and removed in OnDisable, so a click raises the event only while the component
 * is enabled. Rotate and Cancel are raised only when ButtonRotatePressed or ButtonCancelPressed is
 * called. Every subscriber to PlacementButtonClicked is held in one delegate field, and OnDestroy
 * clears it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Drasario.UI
{
    using PerformanceShop;
    using GCU3.Game.PerformanceShop;

    public class UIBuildingPlacement : TMPButton
    {
        /// <summary>
        /// Handlers receive the action to carry out, so one subscriber can handle validate, rotate
        /// and cancel.
        /// </summary>
        public delegate void PlacementButtonClickedEvent(PlacementAction action);

        [SerializeField, HideInInspector] private Button _buttonOK;
        [SerializeField, HideInInspector] private Button _buttonRotate;
        [SerializeField, HideInInspector] private Button _buttonCancel;

        private PlacementButtonClickedEvent _placementButtonClickedEvent;

        public Button ButtonOK { set { _buttonOK = value; } get { return _buttonOK; } }
        public Button ButtonRotate { set { _buttonRotate = value; } get { return _buttonRotate; } }
        public Button ButtonCancel { set { _buttonCancel = value; } get { return _buttonCancel; } }

        /// <summary>
        /// The accessors forward to the private delegate field, which lets the Pressed methods and
        /// OnDestroy work on it directly.
        /// </summary>
        [HideInInspector]
        public event PlacementButtonClickedEvent PlacementButtonClicked { add { _placementButtonClickedEvent += value; } remove { _placementButtonClickedEvent -= value; } }

        protected override void OnDestroy()
        {
            // Drops every subscriber at once, so handlers are not kept reachable through a
            // destroyed button.
            _placementButtonClickedEvent = null;

            base.OnDestroy();
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            // Paired with RemoveListener in OnDisable, so repeated enable/disable cycles never
            // register ButtonPressed twice.
            this.onClick.AddListener(ButtonPressed);
        }

        protected override void OnDisable()
        {
            this.onClick.RemoveListener(ButtonPressed);

            base.OnDisable();
        }

        /// <summary>
        /// Any action without a case below is ignored, and a null button for a listed action is
        /// skipped by EnableButton.
        /// </summary>
        public void SetButtonEnabled(PlacementAction action, bool enabled)
        {
            switch (action)
            {
                case PlacementAction.Validate: EnableButton(_buttonOK, enabled); break;
                case PlacementAction.Cancel: EnableButton(_buttonCancel, enabled); break;
                case PlacementAction.Rotate: EnableButton(_buttonRotate, enabled); break;
            }
        }

        public void SetButtonVisible(PlacementAction action, bool visible)
        {
            switch (action)
            {
                case PlacementAction.Validate: ShowButton(_buttonOK, visible); break;
                case PlacementAction.Cancel: ShowButton(_buttonCancel, visible); break;
                case PlacementAction.Rotate: ShowButton(_buttonRotate, visible); break;
            }
        }

        /// <summary>
        /// The component's own click always maps to Validate, whatever the OK button field holds.
        /// </summary>
        public void ButtonPressed()
        {
            if (_placementButtonClickedEvent != null)
            {
                _placementButtonClickedEvent(PlacementAction.Validate);
            }
        }

        public void ButtonRotatePressed()
        {
            if (_placementButtonClickedEvent != null)
            {
                _placementButtonClickedEvent(PlacementAction.Rotate);
            }
        }

        public void ButtonCancelPressed()
        {
            if (_placementButtonClickedEvent != null)
            {
                _placementButtonClickedEvent(PlacementAction.Cancel);
            }
        }

        /// <summary>
        /// Setting interactable greys the button out but keeps it on screen, while ShowButton
        /// deactivates the whole GameObject.
        /// </summary>
        private void EnableButton(Button button, bool enabled)
        {
            if (button != null)
            {
                button.interactable = enabled;
            }
        }

        private void ShowButton(Button button, bool visible)
        {
            if (button != null)
            {
                button.gameObject.SetActive(visible);
            }
        }
    }
}
