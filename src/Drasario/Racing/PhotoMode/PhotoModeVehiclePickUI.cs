/*
 * Searchable vehicle model picker. Once the vehicle catalog has loaded, it collects every model
 * into a list sorted by name. While the search field is focused, it shows a panel of item buttons
 * filtered by the typed text. Each text change rebuilds the filtered list and recreates the item
 * objects. Clicking an item raises ModelPicked with that item's model and hides the panel.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;

namespace Drasario.Racing.PhotoMode
{
    /// <summary>
    /// Serializable so the event can be wired in the inspector. The item class uses the same event
    /// type.
    /// </summary>
    [Serializable]
    public class ModelPickedEvent : UnityEvent<VehicleModel> { }

    public class PhotoModeVehiclePickUI : UIBehaviour
    {
        [SerializeField]
        private ModelPickedEvent _modelPickedEvent = new ModelPickedEvent();

        [SerializeField]
        private InputField _inputFieldModelSearch = null;
        [SerializeField]
        private RectTransform _shownPanelOnSearch = null;
        [SerializeField]
        private GridLayoutGroup _gridlayout = null;
        [SerializeField]
        private PhotoModeVehiclePickUIItem _gridlayoutChildPrefab = null;

        private GameObject _panelObject = null;

        /// <summary>
        /// Every catalog model, sorted by name. It is filled once in Start and cleared on destroy.
        /// </summary>
        private List<VehicleModel> _unfilteredModels = new List<VehicleModel>();
        private List<VehicleModel> _filteredModels = new List<VehicleModel>();

        /// <summary>
        /// Item objects currently under the grid. Each one is subscribed to OnModelPicked, so it
        /// must be unsubscribed when it is destroyed.
        /// </summary>
        private List<PhotoModeVehiclePickUIItem> _instanciatedLayoutChildren = new List<PhotoModeVehiclePickUIItem>();

        /// <summary>
        /// Search text is split on spaces only.
        /// </summary>
        private char[] _separator = new char[] { ' ' };

        public ModelPickedEvent ModelPicked
        {
            get
            {
                return _modelPickedEvent;
            }
        }

        public List<VehicleModel> UnfilteredModels
        {
            get
            {
                return _unfilteredModels;
            }
        }

        /// <summary>
        /// The panel stays hidden until Update sees the field gain focus.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            _panelObject = _shownPanelOnSearch.gameObject;
            _inputFieldModelSearch.onValueChanged.AddListener(OnInputValueChanged);
            _panelObject.SetActive(false);
        }

        /// <summary>
        /// Coroutine that waits frame by frame for the database manager and then for the catalog to
        /// load, then gathers the models of every vehicle description. Until it finishes, filtering
        /// runs against an empty list.
        /// </summary>
        private IEnumerator Start()
        {
            while (DatabaseManager.Instance == null)
            {
                yield return null;
            }

            var vehicleCatalog = DatabaseManager.Instance.GetCatalog<IVehicleCatalog>();
            while (!vehicleCatalog.IsCatalogLoaded)
            {
                yield return null;
            }

            IDatabaseData data = vehicleCatalog.GetData();
            int vehicleDescriptionCount = data.DescriptionCount;
            for (int i = 0; i < vehicleDescriptionCount; i++)
            {
                VehicleDescription vehicleDescription = data.GetIDescriptionAt(i) as VehicleDescription;
                _unfilteredModels.AddRange(vehicleDescription.Models);
            }

            _unfilteredModels.Sort(new VehicleModelComparer());
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            _unfilteredModels.Clear();
            _inputFieldModelSearch.onValueChanged.RemoveListener(OnInputValueChanged);

            DestroyChildren();
        }

        /// <summary>
        /// Opens the panel and fills it from the current text when the field gains focus. It closes
        /// the panel when editing is canceled.
        /// </summary>
        private void Update()
        {
            if (_panelObject.activeSelf)
            {
                if (_inputFieldModelSearch.wasCanceled)
                {
                    _panelObject.SetActive(false);
                }
            }
            else
            {
                if (_inputFieldModelSearch.isFocused)
                {
                    _panelObject.SetActive(true);
                    OnInputValueChanged(_inputFieldModelSearch.text);
                }
            }
        }

        /// <summary>
        /// Empty or all-space text shows every model. Otherwise every space-separated term must
        /// appear, ignoring case, in the model name, the gameplay name or the constructor name. For
        /// example, "abc 12" keeps a model only if "abc" matches one of those names and "12"
        /// matches one of them, not necessarily the same one.
        /// </summary>
        private void RefreshFilteredModels(string filter)
        {
            _filteredModels.Clear();

            string[] filters = filter.Split(separator: _separator, StringSplitOptions.RemoveEmptyEntries);

            if (filters == null || filters.Length == 0)
            {
                _filteredModels.AddRange(_unfilteredModels);
                return;
            }

            VehicleModel model = null;
            VehicleGameplay gameplay = null;
            for (int i = 0; i < _unfilteredModels.Count; i++)
            {
                model = _unfilteredModels[i];
                gameplay = model.VehicleDescription.Gameplay;
                bool passByName = true;
                for (int k = 0; k < filters.Length; k++)
                {
                    passByName &= model.Name.Contains(filters[k], StringComparison.OrdinalIgnoreCase)
                        || gameplay.Name.Contains(filters[k], StringComparison.OrdinalIgnoreCase)
                        || gameplay.Constructor.Name.Contains(filters[k], StringComparison.OrdinalIgnoreCase);
                }

                if (passByName)
                {
                    _filteredModels.Add(model);
                }
            }
        }

        private void RefreshDisplay()
        {
            // The grid is rebuilt from scratch on every refresh.
            DestroyChildren();

            foreach (VehicleModel model in _filteredModels)
            {
                PhotoModeVehiclePickUIItem instance = Instantiate(_gridlayoutChildPrefab);

                instance.Display(model);
                instance.ModelPicked.AddListener(OnModelPicked);
                instance.transform.SetParent(_gridlayout.transform, false);
                _instanciatedLayoutChildren.Add(instance);
            }
        }

        private void DestroyChildren()
        {
            // Removing from the front unsubscribes each item before destroying it and leaves the
            // list empty.
            while (_instanciatedLayoutChildren.Count > 0)
            {
                _instanciatedLayoutChildren[0].ModelPicked.RemoveListener(OnModelPicked);
                GameObject.Destroy(_instanciatedLayoutChildren[0].gameObject);
                _instanciatedLayoutChildren.RemoveAt(0);
            }
        }

        //  CALLBACKS 

        private void OnInputValueChanged(string value)
        {
            // Runs on every text change and whenever the panel opens.
            RefreshFilteredModels(value);
            RefreshDisplay();
        }

        private void OnModelPicked(VehicleModel model)
        {
            // Forwards the model to ModelPicked listeners and then hides the panel.
            _modelPickedEvent.Invoke(model);
            _panelObject.SetActive(false);
        }

        public class VehicleModelComparer : IComparer<VehicleModel>
        {
            public int Compare(VehicleModel xModel, VehicleModel yModel)
            {
                // string.CompareTo compares using the current culture.
                return xModel.Name.CompareTo(yModel.Name);
            }
        }
    }
}
