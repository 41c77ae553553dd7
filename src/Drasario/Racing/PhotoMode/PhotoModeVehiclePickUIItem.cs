/*
 * One button in the picker grid. Display stores a model and shows "gameplay name - model name",
 * and a click raises ModelPicked with the stored model. The text and button references are
 * optional, and the code skips whichever is missing.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Drasario.Racing.Catalogs;

namespace Drasario.Racing.PhotoMode
{
    public class PhotoModeVehiclePickUIItem : UIBehaviour
    {
        [SerializeField]
        private ModelPickedEvent _modelPickedEvent = new ModelPickedEvent();

        [SerializeField]
        private Text _modelNameText = null;
        [SerializeField]
        private Button _button = null;

        private VehicleModel _model;

        public ModelPickedEvent ModelPicked
        {
            get
            {
                return _modelPickedEvent;
            }
        }

        protected override void Awake()
        {
            base.Awake();

            if (_button != null)
            {
                // Listening from Awake means a click works as soon as the item exists, but it
                // carries a null model until Display is called.
                _button.onClick.AddListener(OnButtonClick);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (_button != null)
            {
                _button.onClick.RemoveListener(OnButtonClick);
            }

            _model = null;
        }

        public void Display(VehicleModel model)
        {
            _model = model;

            if (_modelNameText != null)
            {
                // Shows the gameplay name first, then a dash, then the model's own name.
                _modelNameText.text = $"{model.VehicleDescription.Gameplay.Name} - {model.Name}";
            }
        }

        private void OnButtonClick()
        {
            _modelPickedEvent.Invoke(_model);
        }
    }
}
