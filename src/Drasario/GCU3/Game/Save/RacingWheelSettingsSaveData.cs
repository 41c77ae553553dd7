/*
 * Stores a racing wheel's tuning (steering, braking and throttle dead zones, limits and toggles,
 * plus an LED RPM ratio) and pushes it into the running RacingWheelManager. Set copies new values
 * into both this object and the manager's internal settings. Reset pulls the manager's defaults,
 * then applies the overrides for the first connected wheel model that has specific defaults.
 * Serialize writes a one-byte version first so later reads can tell which fields the save
 * contains.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Inputs;
using Drasario.Game.Save;
using Drasario.GCU3.Input.InputDevices;
using Drasario.GCU3.Inputs;
using Drasario.Serialization;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.Game.Save
{
    public sealed class RacingWheelSettingsSaveData : ISaveData
    {
        /// <summary>
        /// Written with every save; a field gated on a version is loaded only when the stored byte
        /// is at least that value.
        /// </summary>
        private static readonly byte CURRENT_VERSION = 1;
        /// <summary>
        /// Holds the version read by the last load, or the current version after a write.
        /// </summary>
        private byte _serializedVersion = CURRENT_VERSION;

        private float _steeringDeadZone;
        public float SteeringDeadZone => _steeringDeadZone;

        /// <summary>
        /// Initializer values apply until Set, Reset or a load replaces them.
        /// </summary>
        private float _maxWheelAngleInDeg = 1080.0f;
        public float MaxWheelAngleInDeg => _maxWheelAngleInDeg;

        private bool _steeringCentering;
        public bool SteeringCentering => _steeringCentering;

        private float _brakingDeadZone = 0.06f;
        public float BrakingDeadZone => _brakingDeadZone;

        private float _brakingMaxValue = 1.0f;
        public float BrakingMaxValue => _brakingMaxValue;

        private bool _brakingSmartInvert;
        public bool BrakingSmartInvert => _brakingSmartInvert;

        private float _throttleDeadZone = 0.03f;
        public float ThrottleDeadZone => _throttleDeadZone;

        private float _throttleMaxValue = 1.0f;
        public float ThrottleMaxValue => _throttleMaxValue;

        private bool _throttleSmartInvert;
        public bool ThrottleSmartInvert => _throttleSmartInvert;

        /// <summary>
        /// Changed only by loading; Set and Reset leave it untouched.
        /// </summary>
        private float _minLEDRPMRatio = 0.6f;
        public float MinLEDRPMRatio => _minLEDRPMRatio;

        public void Set(float steeringDeadZone,
                        float maxWheelAngleInDeg,
                        bool steeringCentering,
                        float brakingDeadZone,
                        float brakingMaxValue,
                        bool brakingSmartInvert,
                        float throttleDeadZone,
                        float throttleMaxValue,
                        bool throttleSmartInvert)
        {
            _steeringDeadZone = steeringDeadZone;
            _maxWheelAngleInDeg = maxWheelAngleInDeg;
            _steeringCentering = steeringCentering;
            _brakingDeadZone = brakingDeadZone;
            _brakingMaxValue = brakingMaxValue;
            _brakingSmartInvert = brakingSmartInvert;
            _throttleDeadZone = throttleDeadZone;
            _throttleMaxValue = throttleMaxValue;
            _throttleSmartInvert = throttleSmartInvert;

            // Without a manager, the values are stored only in this object.
            if (RacingWheelManager.HasInstance)
            {
                IRacingWheelSettings racingWheelSettings = RacingWheelManager.Instance.InternalRacingWheelSettings;
                racingWheelSettings.SteeringDeadZone = _steeringDeadZone;
                racingWheelSettings.MaxWheelAngleInDeg = _maxWheelAngleInDeg;
                racingWheelSettings.SteeringCentering = _steeringCentering;
                racingWheelSettings.BrakingDeadZone = _brakingDeadZone;
                racingWheelSettings.BrakingMaxValue = _brakingMaxValue;
                racingWheelSettings.BrakingSmartInvert = _brakingSmartInvert;
                racingWheelSettings.ThrottleDeadZone = _throttleDeadZone;
                racingWheelSettings.ThrottleMaxValue = _throttleMaxValue;
                racingWheelSettings.ThrottleSmartInvert = _throttleSmartInvert;
            }
        }

        public byte GetCurrentVersion() => CURRENT_VERSION;

        public void Reset()
        {
            // With no manager, the error is logged and every field keeps its previous value.
            if (RacingWheelManager.HasInstance is false)
            {
                IDrasarioLogger.LogError<GCU3Tags.Input>("No RacingWheelManager instance found.");
                return;
            }

            IRacingWheelSettings defaults = RacingWheelManager.Instance.DefaultRacingWheelSettings;
            _steeringDeadZone = defaults.SteeringDeadZone;
            _maxWheelAngleInDeg = defaults.MaxWheelAngleInDeg;
            _steeringCentering = defaults.SteeringCentering;
            _brakingDeadZone = defaults.BrakingDeadZone;
            _brakingMaxValue = defaults.BrakingMaxValue;
            _brakingSmartInvert = defaults.BrakingSmartInvert;
            _throttleDeadZone = defaults.ThrottleDeadZone;
            _throttleMaxValue = defaults.ThrottleMaxValue;
            _throttleSmartInvert = defaults.ThrottleSmartInvert;

            //Check here if we need to apply any board specific settings
            if (RacingWheelManager.HasInstance)
            {
                // Walks the connected devices in InputSystem order and, for each one, the
                // manager's list of model-specific defaults. The first device whose exact runtime
                // type matches an entry overrides the three toggles and ends Reset. Example: with
                // a generic gamepad and a matching wheel connected, the gamepad finds no entry and
                // the wheel's entry then sets centering and both smart inverts.
                foreach (InputDevice device in UnityEngine.InputSystem.InputSystem.devices)
                {
                    IReadOnlyList<SpecificWheelDefaultSettings> specificWheelDefaultSettings =
                            (RacingWheelManager.Instance as GCU3RacingWheelManager).SpecificWheelDefaultSettings;
                    foreach (SpecificWheelDefaultSettings wheelSettings in specificWheelDefaultSettings)
                    {
                        // This is an exact type comparison, so a subclass of the listed wheel type
                        // does not match.
                        if (device.GetType() != wheelSettings.WheelType)
                            continue;

                        _steeringCentering = wheelSettings.ToggleSteeringCentering;
                        _brakingSmartInvert = wheelSettings.ToggleSmartBrakingInvert;
                        _throttleSmartInvert = wheelSettings.ToggleSmartThrottleInvert;
                        return;
                    }
                }
            }
        }

        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // Must run before any field so that reads know which fields the save holds.
            HandleVersion(serializer);

            serializer.Serialize(ref _steeringDeadZone, nameof(_steeringDeadZone));
            serializer.Serialize(ref _maxWheelAngleInDeg, nameof(_maxWheelAngleInDeg));
            
            // A save stored with version 0 has no centering flag, so reading it keeps the current
            // value, which is false unless Set or Reset changed it.
            if(_serializedVersion >= 1)
                serializer.Serialize(ref _steeringCentering, nameof(_steeringCentering));

            serializer.Serialize(ref _brakingDeadZone, nameof(_brakingDeadZone));
            serializer.Serialize(ref _brakingMaxValue, nameof(_brakingMaxValue));
            serializer.Serialize(ref _brakingSmartInvert, nameof(_brakingSmartInvert));

            serializer.Serialize(ref _throttleDeadZone, nameof(_throttleDeadZone));
            serializer.Serialize(ref _throttleMaxValue, nameof(_throttleMaxValue));
            serializer.Serialize(ref _throttleSmartInvert, nameof(_throttleSmartInvert));

            serializer.Serialize(ref _minLEDRPMRatio, nameof(_minLEDRPMRatio));
        }

        private void HandleVersion(ISerializer serializer)
        {
            // When writing, the current version is stamped first, so the stored byte is always
            // CURRENT_VERSION. When reading, the next call overwrites the field with the stored
            // byte.
            if (serializer.IsWriting())
                _serializedVersion = CURRENT_VERSION;

            serializer.Serialize(ref _serializedVersion, "v");
        }
    }
}
