/*
 * Turns navigation off for every Selectable the base group tracks, by setting modes to None, or
 * back on by restoring the recorded modes. It remembers the choice so that Selectables found later
 * and device changes follow it. It also forwards pointer-down notifications from
 * PointerDownListener components on tracked Selectables as a Selectable-typed event.
 */
using Drasario.Core.Inputs;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Drasario.GCU3.UI
{
    public sealed class SelectableGroupHandler : ISelectableGroup
    {
        /// <summary>
        /// The desired state; it is updated even when no main device exists and the modes
        /// themselves are left untouched.
        /// </summary>
        private bool _navigationEnabled = true;
        private System.Action<Selectable> _selectablePointeDownListenEvent;

        protected override bool ClearSelectableDictionaryAtDeviceRemove => true;

        public event System.Action<Selectable> SelectablePointerDownListen
        {
            add
            {
                // Removing before adding keeps one handler from being registered twice.
                _selectablePointeDownListenEvent -= value;
                _selectablePointeDownListenEvent += value;
            }
            remove
            {
                _selectablePointeDownListenEvent -= value;
            }
        }

        private void OnPointeDownListen(GameObject obj)
        {
            // Objects without a Selectable are ignored.
            Selectable selectable = obj?.GetComponent<Selectable>();
            if (selectable != null)
            {
                _selectablePointeDownListenEvent?.Invoke(selectable);
            }
        }

        public void EnableNavigation()
        {
            if (IInputManager.HasInstance && IInputManager.Instance.HasMainDevice)
            {
                InitializeDictionaryIfNeeded();
                foreach (var selectableInfo in CurrentSelectablesDictionary)
                {
                    // Skips entries whose component was destroyed since the last rescan, because
                    // the dictionary keeps them until Update diffs again.
                    if (selectableInfo.Key != null && !selectableInfo.Key.Equals(null) && !selectableInfo.Key.IsDestroyed())
                    {
                        Navigation navigation = selectableInfo.Key.navigation;
                        navigation.mode = selectableInfo.Value;
                        selectableInfo.Key.navigation = navigation;
                    }
                }
            }

            _navigationEnabled = true;
        }

        public void DisableNavigation()
        {
            if (IInputManager.HasInstance && IInputManager.Instance.HasMainDevice)
            {
                InitializeDictionaryIfNeeded();
                foreach (var selectableInfo in CurrentSelectablesDictionary)
                {
                    if (selectableInfo.Key != null && !selectableInfo.Key.Equals(null) && !selectableInfo.Key.IsDestroyed())
                    {
                        Navigation navigation = selectableInfo.Key.navigation;
                        navigation.mode = Navigation.Mode.None;
                        selectableInfo.Key.navigation = navigation;
                    }
                }
            }

            _navigationEnabled = false;
        }

        protected override void OnDestroy()
        {
            _selectablePointeDownListenEvent = null;

            base.OnDestroy();
        }

        protected override void OnSelectableAdded(in Selectable selectable)
        {
            // Selectables that join while navigation is off are switched off too, so the whole
            // group stays in one state.
            if (!_navigationEnabled)
            {
                Navigation navigation = selectable.navigation;
                navigation.mode = Navigation.Mode.None;
                selectable.navigation = navigation;
            }

            var pointerDownListener = selectable.GetComponent<PointerDownListener>();
            if (pointerDownListener != null)
            {
                pointerDownListener.PointerDownListen += OnPointeDownListen;
            }
        }

        protected override void OnSelectableRemoved(in Selectable selectable)
        {
            // Unity's null check is also true for destroyed objects, which reach this hook when a
            // rescan drops them; GetComponent on them would throw.
            if (selectable == null) return;

            var pointerDownListener = selectable.GetComponent<PointerDownListener>();
            if (pointerDownListener != null)
            {
                pointerDownListener.PointerDownListen -= OnPointeDownListen;
            }
        }

        protected override void OnDeviceAdded(in InputDevice newInputDevice)
        {
            // Reapplies the remembered state to every tracked Selectable now that a main device
            // exists.
            if (_navigationEnabled)
            {
                EnableNavigation();
            }
            else
            {
                DisableNavigation();
            }
        }

        protected override void OnDeviceRemoved(in InputDevice oldInputDevice)
        {
            // Restores the recorded modes if a main device is still reported, then restores the
            // flag so a later device addition reapplies a disabled state; the base class clears
            // the dictionary afterwards.
            bool wasNavigationEnabled = _navigationEnabled;
            EnableNavigation();
            _navigationEnabled = wasNavigationEnabled;
        }
    }
}
