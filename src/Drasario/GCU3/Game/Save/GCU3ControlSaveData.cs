/*
 * Holds the player's control options: gamepad profile, vibration toggle, per-asset key remappings
 * and racing wheel settings. It writes or reads them according to the save version. Setting the
 * profile or the vibration flag raises an event so listeners can react at once, and each handler
 * is attached at most once. SetDefaultValues restores the scalar options and the wheel settings
 * but keeps the remappings, while Reset also clears them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Drasario.Game.Save;
using Drasario.Serialization;
using Debug = UnityEngine.Debug;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3ControlSaveData : IVersionnedSaveData<GCU3ControlSaveVersions>
    {
        private event Action<int> _gamepadProfileChangedEvent;
        public event Action<int> GamepadProfileChanged
        {
            // We always want to keep only one subscription to this event.
            add
            {
                // Removing first means a handler added twice still runs only once per change, and
                // a single removal detaches it.
                _gamepadProfileChangedEvent -= value;
                _gamepadProfileChangedEvent += value;
            }
            remove => _gamepadProfileChangedEvent -= value;
        }

        private event Action<bool> _gamepadVibrationsChanged;
        public event Action<bool> GamepadVibrationsChanged
        {
            // We always want to keep only one subscription to this event.
            add
            {
                _gamepadVibrationsChanged -= value;
                _gamepadVibrationsChanged += value;
            }
            remove => _gamepadVibrationsChanged -= value;
        }

        private int _gamepadProfile = 0;
        public int GamepadProfile
        {
            get => _gamepadProfile;
            set
            {
                // Assigning the current profile again does nothing and raises no event.
                if (_gamepadProfile == value)
                    return;

                _gamepadProfile = value;
                _gamepadProfileChangedEvent?.Invoke(_gamepadProfile);
            }
        }

        private bool _enableGamepadVibrations = true;
        public bool EnableGamepadVibrations
        {
            get => _enableGamepadVibrations;
            set
            {
                // Unlike the profile, this event fires on every assignment, even when the value is
                // unchanged.
                _enableGamepadVibrations = value;
                _gamepadVibrationsChanged?.Invoke(_enableGamepadVibrations);
            }
        }

        private List<RemapKeySaveData> _keyRemappings = new List<RemapKeySaveData>();
        public List<RemapKeySaveData> KeyRemappings
        {
            get => _keyRemappings;
            set => _keyRemappings = value;
        }

        // Racing Wheel Settings
        private RacingWheelSettingsSaveData _racingWheelSettings = new RacingWheelSettingsSaveData();
        public RacingWheelSettingsSaveData RacingWheelSettings => _racingWheelSettings;

        public void SetDefaultValues()
        {
            _gamepadProfile = 0;
            _enableGamepadVibrations = true;
            _racingWheelSettings.Reset();
        }

        public override void Reset()
        {
            _gamepadProfile = 0;
            _enableGamepadVibrations = true;
            _keyRemappings.Clear();
            _racingWheelSettings.Reset();
        }

        /// <summary>
        /// Finds the entry for the asset by exact name and overwrites its JSON; if no entry
        /// matches, it appends a new one. Example: with entries for A and B, calling with B updates
        /// B in place, while calling with C adds a third entry.
        /// </summary>
        public void UpdateRemapping(string inputActionAssetName, string keyRemappingAsJsonString)
        {
            foreach (var remapping in _keyRemappings)
            {
                if (remapping.InputActionAssetName == inputActionAssetName)
                {
                    remapping.KeyRemapping = keyRemappingAsJsonString;
                    return;
                }
            }

            var newRemapping = new RemapKeySaveData();
            newRemapping.Init(inputActionAssetName, keyRemappingAsJsonString);
            _keyRemappings.Add(newRemapping);
        }

        protected override void SerializeVersionned(ISerializer serializer, GCU3ControlSaveVersions serializedVersion)
        {
            serializer.Serialize(ref _gamepadProfile, "gamepadProfile");

            // Saves older than v1 hold no vibration flag, so reading them leaves the field at its
            // current value, true by default.
            if (serializedVersion >= GCU3ControlSaveVersions.v1_Added_Vibrations)
                serializer.Serialize(ref _enableGamepadVibrations, "enableVibrations");

            if (serializedVersion >= GCU3ControlSaveVersions.v2_Added_Rebind)
                serializer.SerializeObjects(ref _keyRemappings, "keyRemappings");

            // Always written, but only read when the stored version includes racing wheel data, so
            // older saves keep the current wheel settings.
            if (serializer.IsReading() is false || serializedVersion >= GCU3ControlSaveVersions.v3_Added_RacingWheel)
                serializer.SerializeObject(ref _racingWheelSettings, "racingWheelSettings");
        }
    }
}
