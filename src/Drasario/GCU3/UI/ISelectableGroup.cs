/*
 * Keeps a dictionary of every Selectable under this GameObject, including inactive ones and any on
 * the GameObject itself, mapped to the navigation mode read when each was recorded, so subclasses
 * can change navigation and later put it back. Awake builds the dictionary. Update rescans only
 * while the input manager reports a main device and the hierarchy count has changed, and diffs the
 * scan against the dictionary. Subclasses react through the added/removed hooks and through device
 * hooks raised from the main-device change event, which is subscribed between OnEnable and
 * OnDisable.
 */
using System;
using System.Collections.Generic;
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public abstract class ISelectableGroup : MonoBehaviour
    {
        /// <summary>
        /// Starts at int.MinValue so it cannot match a real hierarchy count before the first build
        /// records one.
        /// </summary>
        private int _hierarchyCountAtLastDictionaryUpdate = int.MinValue;
        /// <summary>
        /// Null until the first build and again after OnDestroy; the stored mode is what later
        /// restores navigation, and it is not refreshed for entries that stay in the group.
        /// </summary>
        private Dictionary<Selectable, Navigation.Mode> _currentSelectablesDictionary;
        private Transform _thisTransform;

        protected IReadOnlyDictionary<Selectable, Navigation.Mode> CurrentSelectablesDictionary => _currentSelectablesDictionary;
        protected abstract bool ClearSelectableDictionaryAtDeviceRemove { get; }

        /// <summary>
        /// A device counts as absent when it is null or has InvalidDeviceId. Only absent-to-present
        /// raises OnDeviceAdded and only present-to-absent raises OnDeviceRemoved; switching from
        /// one valid device to another raises neither.
        /// </summary>
        private void OnMainDeviceChanged(InputDevice oldInputDevice, InputDevice newInputDevice)
        {
            if (oldInputDevice == null || oldInputDevice.deviceId == InputDevice.InvalidDeviceId)
            {
                if (!(newInputDevice == null || newInputDevice.deviceId == InputDevice.InvalidDeviceId))
                {
                    OnDeviceAdded(newInputDevice);
                }
            }

            if (newInputDevice == null || newInputDevice.deviceId == InputDevice.InvalidDeviceId)
            {
                if (!(oldInputDevice == null || oldInputDevice.deviceId == InputDevice.InvalidDeviceId))
                {
                    OnDeviceRemoved(oldInputDevice);

                    // The dictionary stays allocated but empty, so InitializeDictionaryIfNeeded
                    // will not refill it; UpdateSelectableDictionary refills it once Update sees a
                    // different hierarchy count.
                    if(ClearSelectableDictionaryAtDeviceRemove)
                    {
                        ClearSelectableDictionary();
                    }
                }
            }
        }

        protected virtual void Awake()
        {
            InitializeTransformIfNeeded();
            InitializeDictionaryIfNeeded();
        }

        protected virtual void OnEnable()
        {
            // If no input manager exists at enable time, no device notifications arrive until the
            // next disable/enable cycle.
            if (IInputManager.HasInstance)
            {
                IInputManager.Instance.MainDeviceChangedEvent += OnMainDeviceChanged;
            }
        }

        protected virtual void OnDisable()
        {
            if (IInputManager.HasInstance)
            {
                IInputManager.Instance.MainDeviceChangedEvent -= OnMainDeviceChanged;
            }
        }

        protected virtual void Update()
        {
            // One integer comparison per frame replaces a full GetComponentsInChildren scan;
            // adding a Selectable component to an existing child leaves the count unchanged, so it
            // is not picked up until the count changes.
            if (_thisTransform != null && IInputManager.HasInstance && IInputManager.Instance.HasMainDevice)
            {
                if (_hierarchyCountAtLastDictionaryUpdate != _thisTransform.hierarchyCount)
                {
                    _hierarchyCountAtLastDictionaryUpdate = _thisTransform.hierarchyCount;
                    UpdateSelectableDictionary();
                }
            }
        }

        protected virtual void OnDestroy()
        {
            // Running the removal hooks first lets subclasses detach their listeners before the
            // dictionary is dropped.
            if (_currentSelectablesDictionary != null)
            {
                ClearSelectableDictionary();
                _currentSelectablesDictionary = null;
            }

            _thisTransform = null;
        }

        private void InitializeTransformIfNeeded()
        {
            if (_thisTransform == null)
            {
                _thisTransform = transform;
            }
        }

        /// <summary>
        /// Builds the dictionary at most once; it is protected so subclass methods called before
        /// Awake still find it filled, which is also why the transform is cached here.
        /// </summary>
        protected void InitializeDictionaryIfNeeded()
        {
            if (_currentSelectablesDictionary == null)
            {
                InitializeTransformIfNeeded();

                _currentSelectablesDictionary = new Dictionary<Selectable, Navigation.Mode>();
                Selectable[] allSelectables = ComputeSelectableInTransformChildrens();
                for (int allSelectablesCount = allSelectables.Length, i = 0; i < allSelectablesCount; i++)
                {
                    Selectable selectable = allSelectables[i];
                    OnSelectableAdded(selectable);
                    _currentSelectablesDictionary.Add(selectable, selectable.navigation.mode);
                }

                _hierarchyCountAtLastDictionaryUpdate = _thisTransform.hierarchyCount;
            }
        }

        /// <summary>
        /// Example: dictionary {A, B}, scan {B, C}: C is added with its current mode, A is removed,
        /// and B keeps the mode recorded when it first joined.
        /// </summary>
        private void UpdateSelectableDictionary()
        {
            if (_currentSelectablesDictionary != null)
            {
                List<Selectable> transformSelectables = new List<Selectable>(ComputeSelectableInTransformChildrens());
                List<Selectable> selectablesAdded = new List<Selectable>(transformSelectables);
                selectablesAdded.RemoveAll(selectable => _currentSelectablesDictionary.ContainsKey(selectable));

                for (int selectablesAddedCount = selectablesAdded.Count, i = 0; i < selectablesAddedCount; i++)
                {
                    Selectable selectableAdded = selectablesAdded[i];
                    // The mode is stored before the hook runs, so a hook that changes navigation
                    // does not change the recorded value.
                    _currentSelectablesDictionary.Add(selectableAdded, selectableAdded.navigation.mode);
                    OnSelectableAdded(selectableAdded);
                }

                // Destroyed Selectables no longer appear in the scan, so they are removed here and
                // the removal hook may receive a destroyed object.
                RemoveSelectablesFromKeepList(transformSelectables);

                _hierarchyCountAtLastDictionaryUpdate = _thisTransform.hierarchyCount;
            }
        }

        private void RemoveSelectablesFromKeepList(in List<Selectable> selectablesToKeep)
        {
            if (_currentSelectablesDictionary == null) return;

            // The removal list is built first because removing keys while enumerating the
            // dictionary would throw.
            List<Selectable> selectablesToRemove = ConstructSelectablesToRemoveFromSelectablesToKeep(selectablesToKeep);
            for (int selectablesToRemoveCount = selectablesToRemove.Count, i = 0; i < selectablesToRemoveCount; i++)
            {
                Selectable selectableToRemove = selectablesToRemove[i];
                OnSelectableRemoved(selectableToRemove);
                _currentSelectablesDictionary.Remove(selectableToRemove);
            }
        }

        private void ClearSelectableDictionary()
        {
            if (_currentSelectablesDictionary == null) return;

            foreach (Selectable selectable in _currentSelectablesDictionary.Keys)
            {
                OnSelectableRemoved(selectable);
            }

            _currentSelectablesDictionary.Clear();
        }

        private List<Selectable> ConstructSelectablesToRemoveFromSelectablesToKeep(in List<Selectable> selectablesToKeep)
        {
            List<Selectable> selectablesToRemove = new List<Selectable>();

            foreach (Selectable selectable in _currentSelectablesDictionary.Keys)
            {
                // A null keep list removes every entry; List.Contains is linear, so the cost is
                // tracked count times scanned count.
                if (selectablesToKeep == null || !selectablesToKeep.Contains(selectable))
                {
                    selectablesToRemove.Add(selectable);
                }
            }

            return selectablesToRemove;
        }

        protected virtual void OnSelectableAdded(in Selectable selectable) { }
        protected virtual void OnSelectableRemoved(in Selectable selectable) { }

        protected virtual void OnDeviceAdded(in InputDevice newInputDevice) { }
        protected virtual void OnDeviceRemoved(in InputDevice oldInputDevice) { }

        private Selectable[] ComputeSelectableInTransformChildrens()
        {
            return _thisTransform.GetComponentsInChildren<Selectable>(true);
        }
    }
}
