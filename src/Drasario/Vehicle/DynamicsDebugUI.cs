/*
 * Debug panel that shows live data for one selected vehicle Dynamics, split into screens the user
 * steps through. In Awake it registers the general and flags screens and fills a dropdown with
 * every Dynamics the DynamicsSingleton lists. It also subscribes to the singleton's add/remove
 * event so the dropdown stays in step. A dictionary maps each dropdown option to its Dynamics, and
 * choosing an option sets _dynamics. Each Update reads the selected vehicle's native data into
 * MotionDebug and Motion and writes it only to widgets on the active screen.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Drasario.Common;
using System.Collections.Generic;

using Unity.Entities;
using Drasario.Vehicle.DOTS;
using Unity.Mathematics;

namespace Drasario.Vehicle
{
    public class DynamicsDebugUI : MonoBehaviour
    {
        /// <summary>
        /// Refilled from the selected Dynamics every frame; Update recreates it if it becomes null.
        /// </summary>
        protected MotionDebug _motionDebug = new MotionDebug();

        [SerializeField, Header("General")]
        DynamicsDebugScreenUI _screenGeneral = default;

        // .. General data
        [SerializeField]
        DynamicsDebugUIValues _elapsedTime = default;
        [SerializeField]
        DynamicsDebugUIValues _state = default;
        [SerializeField]
        DynamicsDebugUIValues _linearVelocity = default;
        [SerializeField]
        DynamicsDebugUIValues _linearVelocityMagnitude = default;
        [SerializeField]
        DynamicsDebugUIValues _angularVelocity = default;
        [SerializeField]
        DynamicsDebugUIValues _angularVelocityMagnitude = default;
        [SerializeField]
        InputControllerDebugUIMechanism _inputControllerDebugUI = default;
        [SerializeField]
        EngineDebugUIMechanism _engineDebugUI = default;
        [SerializeField]
        GearboxDebugUIMechanism _gearboxDebugUI = default;
        [SerializeField]
        ClutchDebugUIMechanism _clutchDebugUI = default;

        [SerializeField, Header("Flags")]
        DynamicsDebugScreenUI _screenFlags = default;

        [SerializeField]
        FlagsDataUIMechanism _flagsDebugUI = default;

        [SerializeField, Header("ChooseScreen")]
        Text _chooseScreenName = default;

        [SerializeField, Header("ChooseVehicle")]
        Dropdown _dropdownChooseVehicle = default;

        private Dynamics _dynamics = default;
        public Dynamics Dynamics
        {
            get { return _dynamics; }
        }

        enum SCREEN_TYPE
        {
            Motion,
            Axle,
            Count,
        }

        /// <summary>
        /// The order of this list is the order NextScreen and PreviousScreen cycle through, and
        /// _curScreenIndex indexes into it.
        /// </summary>
        List<DynamicsDebugScreenUI> _screens = new List<DynamicsDebugScreenUI>();
        /// <summary>
        /// Keyed by the option object itself, so two vehicles with the same name still get separate
        /// entries.
        /// </summary>
        Dictionary<Dropdown.OptionData, Dynamics> _dictionnaryDynamicsOptionData = new Dictionary<Dropdown.OptionData, Dynamics>();

        /// <summary>
        /// Index into _screens of the one screen left active.
        /// </summary>
        int _curScreenIndex = 0;

        protected virtual void Awake()
        {
            // Update Dynamics data
            if (_dynamics != null)
            {
                _motionDebug.FillFromNativeDynamics(Dynamics);
            }

            // Add general screen
            AddScreen(_screenGeneral);
            // The order of these calls matters: index 0 is the general screen, which
            // SetScreenIndex(0) then shows.
            AddScreen(_screenFlags);

            SetScreenIndex(0);

            // Add dropdown vehicle
            _dropdownChooseVehicle.gameObject.SetActive(true);
            _dropdownChooseVehicle.onValueChanged.AddListener(DropdownValueChanged);

            // Registers vehicles that existed before this panel woke, then subscribes for later
            // ones. The first vehicle added also becomes the selection, since _dynamics starts
            // null.
            foreach (Dynamics dynamics in TrueSingleton<DynamicsSingleton>.Instance.DynamicsList)
            {
                AddRemoveDynamicsEvent(dynamics, true);
            }
            TrueSingleton<DynamicsSingleton>.Instance.AddRemoveDynamicsEventHandler += AddRemoveDynamicsEvent;
        }

        /// <summary>
        /// Undoes the dropdown listener and event subscription made in Awake. Unsubscribing is
        /// skipped when the singleton instance is null.
        /// </summary>
        protected virtual void Detroy()
        {
            _dropdownChooseVehicle.onValueChanged.RemoveListener(DropdownValueChanged);

            if (TrueSingleton<DynamicsSingleton>.Instance != null)
            {
                TrueSingleton<DynamicsSingleton>.Instance.AddRemoveDynamicsEventHandler -= AddRemoveDynamicsEvent;
            }
        }

        private void OnDestroy()
        {
            Detroy();
        }

        /// <summary>
        /// Applies visibility again at Start so only the current screen is active.
        /// </summary>
        protected void Start()
        {
            UpdateScreenVisibility();
        }

        /// <summary>
        /// Keeps the dropdown options and the dictionary in step with the singleton's vehicle list.
        /// Adding a vehicle that is already present does nothing. Removing one finds its option by
        /// scanning the dictionary, and clears the selection if it was the chosen vehicle.
        /// </summary>
        private void AddRemoveDynamicsEvent(Dynamics dynamics, bool add)
        {
            if (add)
            {
                if (!_dictionnaryDynamicsOptionData.ContainsValue(dynamics))
                {
                    Dropdown.OptionData optionData = new Dropdown.OptionData(dynamics.name);
                    _dropdownChooseVehicle.options.Add(optionData);
                    _dictionnaryDynamicsOptionData.Add(optionData, dynamics);
                }
            }
            else
            {
                if (_dictionnaryDynamicsOptionData.ContainsValue(dynamics))
                {
                    Dropdown.OptionData keyRemove = null;
                    foreach (var kv in _dictionnaryDynamicsOptionData)
                    {
                        if (kv.Value == dynamics)
                        {
                            keyRemove = kv.Key;
                        }
                    }

                    if (keyRemove != null)
                    {
                        _dropdownChooseVehicle.options.Remove(keyRemove);
                        _dictionnaryDynamicsOptionData.Remove(keyRemove);
                    }

                    if (_dynamics == dynamics)
                    {
                        _dynamics = null;
                    }
                }
            }

            // Whenever no vehicle is selected, one is picked from the remaining options. The index
            // is clamped because a removal can leave the dropdown's value past the end: with three
            // options at value 2, removing one gives min(1, 2), which selects index 1.
            if (_dynamics == null)
            {
                _dropdownChooseVehicle.RefreshShownValue();
                if (_dropdownChooseVehicle.options.Count > 0)
                {
                    int index = math.min(_dropdownChooseVehicle.options.Count - 1, _dropdownChooseVehicle.value);
                    DropdownValueChanged(index);
                }
            }
        }

        /// <summary>
        /// Options not created by AddRemoveDynamicsEvent have no dictionary entry; for those the
        /// current selection stays unchanged.
        /// </summary>
        private void DropdownValueChanged(int index)
        {
            Dynamics newDynamics = null;
            if (_dictionnaryDynamicsOptionData.TryGetValue(_dropdownChooseVehicle.options[index], out newDynamics))
            {
                _dynamics = newDynamics;
            }
        }

        protected void AddScreen(DynamicsDebugScreenUI screen)
        {
            _screens.Add(screen);
        }

        /// <summary>
        /// Magnitudes and per-axis values use the same scale factors, so both readouts share units.
        /// </summary>
        private void SetLiteMotionValues(LiteMotion liteMotion)
        {
            _linearVelocityMagnitude.SetValue(liteMotion.Velocity.magnitude * Constants.MpsToKmph);
            _angularVelocityMagnitude.SetValue(liteMotion.AngularVelocity.magnitude * Constants.RadToDeg);

            _linearVelocity.SetValue(liteMotion.Velocity, Constants.MpsToKmph);
            _angularVelocity.SetValue(liteMotion.AngularVelocity, Constants.RadToDeg);
        }

        /// <summary>
        /// The index must be within _screens; the label is updated before visibility.
        /// </summary>
        private void SetScreenIndex(int index)
        {
            _curScreenIndex = index;
            _chooseScreenName.text = _screens[index].ScreenName;
            UpdateScreenVisibility();
        }

        /// <summary>
        /// Activates the screen at _curScreenIndex and deactivates every other one.
        /// </summary>
        private void UpdateScreenVisibility()
        {
            for (int i = 0; i < _screens.Count; ++i)
            {
                _screens[i].gameObject.SetActive(_curScreenIndex == i);
            }
        }

        /// <summary>
        /// Nothing updates until a vehicle is selected. A fresh Motion is built every frame from
        /// the vehicle's native dynamics, clutch, engine and gearbox. Each screen's widgets are
        /// written only while that screen is active and enabled, so hidden screens get no UI
        /// updates.
        /// </summary>
        protected virtual void Update()
        {
            if (_dynamics != null)
            {
                if (_motionDebug == null)
                {
                    _motionDebug = new MotionDebug();
                }

                _motionDebug.FillFromNativeDynamics(Dynamics);


                Motion motion = new Motion();
                motion.FillFromNative(
                    _dynamics.NativeDynamics,
                    _dynamics.NativeClutch,
                    _dynamics.NativeEngine,
                    _dynamics.NativeGearBox
                );


                if (_screenGeneral.isActiveAndEnabled)
                {
                    _elapsedTime.SetValue(_motionDebug.ElapsedTime);
                    _state.SetValue(_motionDebug.DynamicsState.ToString());
                    SetLiteMotionValues(motion.LiteMotion);

                    _engineDebugUI.SetValues(motion, _motionDebug.EngineMotion);
                    _inputControllerDebugUI.SetValues(motion.InputControllerMotion);
                    _gearboxDebugUI.SetValues(motion);
                    _clutchDebugUI.SetValues(_motionDebug.ClutchMotion);
                }

                if (_screenFlags.isActiveAndEnabled)
                {
                    _flagsDebugUI.SetValues(_motionDebug.FlagsMotion);
                }
            }
        }

        /// <summary>
        /// Wraps to the first screen after the last.
        /// </summary>
        public void NextScreen()
        {
            SetScreenIndex((_curScreenIndex + 1) % _screens.Count);
        }

        public void PreviousScreen()
        {
            // Count is added before the modulo because C# % keeps the sign of the left operand.
            // From index 0 with two screens, (0 - 1 + 2) % 2 gives 1 rather than -1.
            SetScreenIndex((_curScreenIndex - 1 + _screens.Count) % _screens.Count);
        }

        /// <summary>
        /// Deactivating the object also stops Update, so the panel stops refreshing until it is
        /// reactivated.
        /// </summary>
        public void OnButtonClose()
        {
            gameObject.SetActive(false);
        }
    }
}
