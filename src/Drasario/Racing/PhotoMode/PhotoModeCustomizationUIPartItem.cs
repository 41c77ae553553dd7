/*
 * Builds one customization row for a vehicle part and, recursively, child rows for its sub-part
 * slots. Display must run first: it stores the actor, the part and its option list, and selects
 * the part currently installed. Moving the slider picks an index; ChosePart updates the label,
 * raises PartChosen with this row, then rebuilds the child rows, because which sub parts fit
 * depends on the selected part. Child rows relay their own PartChosen upward, so a listener on the
 * top row hears a choice made at any depth. The batch button only raises PartsBatchLaunched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Drasario.Racing.PhotoMode
{
    public class PhotoModeCustomizationUIPartItem : UIBehaviour
    {
        [SerializeField] private Text _textPartTypeName = null;
        [SerializeField] private Text _textPartName = null;
        [SerializeField] private Slider _choiceSlider = null;
        [SerializeField] private Button _batchButton = null;

        /// <summary>
        /// Parent for child rows; when null they are created under this row's own transform.
        /// </summary>
        [SerializeField] private LayoutGroup _subPartsParent = null;
        /// <summary>
        /// Prefab of this same component, which is what makes the row tree recursive.
        /// </summary>
        [SerializeField] private PhotoModeCustomizationUIPartItem _subPartItemPrefab = null;

        // Instantiated sub parts
        private List<PhotoModeCustomizationUIPartItem> _instanciatedSubPartItems = 
            new List<PhotoModeCustomizationUIPartItem>();

        private Racing.Actor.VehicleActor.VehicleActor _actor = null;
        private Racing.Actor.VehicleActor.VehicleActorPart _actorPart = null;
        private List<Racing.Catalogs.VehiclePart> _installableParts = null;
        private Racing.Catalogs.VehiclePart _selectedPart = null;

        /// <summary>
        /// Raised both for this row's own choice and for choices relayed from child rows, so the
        /// argument is not always this row.
        /// </summary>
        private Action<PhotoModeCustomizationUIPartItem> _partChosenEvent = null;
        public event Action<PhotoModeCustomizationUIPartItem> PartChosen
        {
            add
            {
                _partChosenEvent += value;
            }
            remove
            {
                _partChosenEvent -= value;
            }
        }

        private Action<PhotoModeCustomizationUIPartItem> _partsBatchEvent = null;
        public event Action<PhotoModeCustomizationUIPartItem> PartsBatchLaunched
        {
            add
            {
                _partsBatchEvent += value;
            }
            remove
            {
                _partsBatchEvent -= value;
            }
        }

        public Racing.Actor.VehicleActor.VehicleActorPart ActorPart => _actorPart;
        public Racing.Catalogs.VehiclePart SelectedPart => _selectedPart;
        public List<Racing.Catalogs.VehiclePart> InstallableParts => _installableParts;

        public Button BatchButton => _batchButton;

        /// <summary>
        /// Null checks let a prefab omit the slider or the batch button.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            if (_choiceSlider != null)
            {
                _choiceSlider.onValueChanged.AddListener(OnSliderChanged);
            }

            if (_batchButton != null)
            {
                _batchButton.onClick.AddListener(OnBatchButtonClicked);
            }
        }

        /// <summary>
        /// Child rows are destroyed first so their PartChosen handlers are detached. Clearing
        /// _installableParts empties the very list passed to Display, so any other holder of that
        /// list sees it empty afterwards.
        /// </summary>
        protected override void OnDestroy()
        {
            DestroySubPartItems();
            _choiceSlider?.onValueChanged?.RemoveListener(OnSliderChanged);
            _batchButton?.onClick?.RemoveListener(OnBatchButtonClicked);
            if (_installableParts != null)
            {
                _installableParts.Clear();
                _installableParts = null;
            }
            _actor = null;
            _actorPart = null;
            _selectedPart = null;
            base.OnDestroy();
        }

        /// <summary>
        /// Expects a non-null actorPart whose VehiclePart is set. The slider and batch button show
        /// only with two or more options: with three parts and the installed one at index 2,
        /// maxValue becomes 2 and value 2. Because that part is already selected, a value change
        /// raised here reaches ChosePart as a no-op and raises no PartChosen.
        /// </summary>
        public void Display(Racing.Actor.VehicleActor.VehicleActor actor, Racing.Actor.VehicleActor.VehicleActorPart actorPart, List<Racing.Catalogs.VehiclePart> installableParts)
        {
            _actor = actor;
            _actorPart = actorPart;
            _installableParts = installableParts;
            _selectedPart = _actorPart.VehiclePart;

            if (_choiceSlider != null)
            {
                bool isActive = _installableParts != null && _installableParts.Count > 1;
                _choiceSlider.gameObject.SetActive(isActive);
                _batchButton.gameObject.SetActive(isActive);
                if (isActive)
                {
                    // maxValue is set before value so the index is not clamped to an older,
                    // smaller range.
                    _choiceSlider.maxValue = _installableParts.Count - 1;
                    _choiceSlider.value = _installableParts.IndexOf(_selectedPart);
                }
            }

            if (_textPartTypeName != null)
            {
                _textPartTypeName.text = _actorPart.PartType.Name;
            }

            if (_textPartName != null)
            {
                _textPartName.text = _selectedPart.Name;
            }

            RefreshSubParts();
        }

        // Update _subParts and their associated UI
        private void RefreshSubParts()
        {
            DestroySubPartItems();

            if (_actorPart.SubPartsBySlot != null)
            {
                Racing.Catalogs.VehicleModel model = _actor.VehicleModel;

                foreach (KeyValuePair<Core.UniqueId, Racing.Actor.VehicleActor.VehicleActorPart> kvp in _actorPart.SubPartsBySlot)
                {
                    // Get all installable parts
                    List<Racing.Catalogs.VehiclePart> installableParts = new List<Racing.Catalogs.VehiclePart>();
                    model.RetrieveInstallableSubParts(_selectedPart, kvp.Key, ref installableParts);
                    
                    if (installableParts.Count > 1)
                    {
                        PhotoModeCustomizationUIPartItem item = Instantiate(_subPartItemPrefab, _subPartsParent != null ? _subPartsParent.transform : this.transform);
                        item.Display(_actor, kvp.Value, installableParts);
                        item.PartChosen += OnSubPartChosen;
                        _instanciatedSubPartItems.Add(item);
                    }
                }
            }
        }

        // Receive a new part index and invokes the new part event
        private void ChosePart(int partIndex)
        {
            if (_selectedPart != _installableParts[partIndex])
            {
                _selectedPart = _installableParts[partIndex];
                if (_textPartName != null)
                {
                    _textPartName.text = _selectedPart.Name;
                }

                _partChosenEvent?.Invoke(this);

                // Update sub sections
                RefreshSubParts();
            }
        }

        private void DestroySubPartItems()
        {
            if (_instanciatedSubPartItems != null)
            {
                // DestroySubPartItem removes each live item from the list, and rows already
                // destroyed are removed here, so index 0 is always the next one to go.
                while (_instanciatedSubPartItems.Count > 0)
                {
                    if (_instanciatedSubPartItems[0] == null)
                    {
                        _instanciatedSubPartItems.RemoveAt(0);
                        continue;
                    }
                    DestroySubPartItem(_instanciatedSubPartItems[0]);
                }
                _instanciatedSubPartItems.Clear();
            }
        }

        /// <summary>
        /// The GameObject is destroyed only if the row was in this item's list, so a row it doesn't
        /// own is just unsubscribed.
        /// </summary>
        private void DestroySubPartItem(PhotoModeCustomizationUIPartItem partItemToDestroy)
        {
            if (partItemToDestroy != null)
            {
                partItemToDestroy.PartChosen -= OnSubPartChosen;
                if (_instanciatedSubPartItems != null && _instanciatedSubPartItems.Remove(partItemToDestroy))
                {
                    Destroy(partItemToDestroy.gameObject);
                }
            }
        }

        // This function is executed when we receive an input from the player
        private void OnSliderChanged(float value)
        {
            if (_installableParts != null)
            {
                ChosePart(Mathf.RoundToInt(value));
            }
        }

        /// <summary>
        /// Passes the child row, not this one, so the listener can read that row's ActorPart and
        /// SelectedPart.
        /// </summary>
        private void OnSubPartChosen(PhotoModeCustomizationUIPartItem subPartItem)
        {
            _partChosenEvent?.Invoke(subPartItem);
        }
        
        /// <summary>
        /// Passes this row so the listener can read InstallableParts for the batch.
        /// </summary>
        private void OnBatchButtonClicked()
        {
            _partsBatchEvent?.Invoke(this);
        }
    }
}
