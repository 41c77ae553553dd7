/*
 * Keeps gameplay options (racing line visibility, each player's preferred hotspot, driving
 * assistances and gearbox type) and serializes them by save version. The setters for the racing
 * line, assistances and gearbox each store the value and then raise a matching event. Each event
 * attaches a given handler at most once. The hotspot array has one slot per player the
 * PlayerInputManager allows, so an instance of it must exist whenever this data is built or reset.
 */
using System;
using Drasario.Game.Save;
using Drasario.Serialization;
using Drasario.Vehicle;
using UnityEngine.InputSystem;

namespace Drasario.GCU3.Game.Save
{
    public sealed class GCU3GameSaveData : IVersionnedSaveData<GCU3GameSaveVersions>
    {
        private bool _racingLineEnabled = false;
        public bool RacingLineEnabled => _racingLineEnabled;

        private event Action<bool> _racingLineVisibilityChangedEvent;
        public event Action<bool> RacingLineVisibilityChanged
        {
            // We always want to keep only one subscription to this event.
            add
            {
                // Removing before adding keeps a repeated subscription from running the handler
                // twice.
                _racingLineVisibilityChangedEvent -= value;
                _racingLineVisibilityChangedEvent += value;
            }
            remove => _racingLineVisibilityChangedEvent -= value;
        }
        
        //list of index of the preferred hotspot for each player contains all the available player, both connected or disconnected
        private int[] _preferredHotspots = new int[PlayerInputManager.instance.maxPlayerCount];
        public int[] PreferredHotspots => _preferredHotspots;

        private float _assistanceBraking = 0.0f;
        public float AssistanceBraking => _assistanceBraking;

        private float _assistanceSteering = 1.0f;
        public float AssistanceStreering => _assistanceSteering;

        private float _assistanceDrift = 0.0f;
        public float AssistanceDrift => _assistanceDrift;

        private GearBoxType _gearBoxType = GearBoxType.Automatic;
        public GearBoxType GearBoxType => _gearBoxType;


        public void EnableRacingLine(in bool enable)
        {
            _racingLineEnabled = enable;
            _racingLineVisibilityChangedEvent?.Invoke(_racingLineEnabled);
        }

        private event Action _assistancesModifiedEvent;

        public event Action AssistancesModified
        {
            // We always want to keep only one subscription to this event.
            add
            {
                _assistancesModifiedEvent -= value;
                _assistancesModifiedEvent += value;
            }
            remove => _assistancesModifiedEvent -= value;
        }

        /// <summary>
        /// Stores braking and drift only and leaves steering as it is. The event carries no
        /// arguments, so listeners read the new values from the properties.
        /// </summary>
        public void SetAssistances(in float braking, in float drift)
        {
            _assistanceBraking = braking;
            _assistanceDrift = drift;
            _assistancesModifiedEvent?.Invoke();
        }

        private event Action<GearBoxType> _gearBoxTypeModifiedEvent;

        public event Action<GearBoxType> GearBoxTypeModified
        {
            // We always want to keep only one subscription to this event.
            add
            {
                _gearBoxTypeModifiedEvent -= value;
                _gearBoxTypeModifiedEvent += value;
            }
            remove => _gearBoxTypeModifiedEvent -= value;
        }

        public void SetGearBoxType(in GearBoxType gearBoxType)
        {
            _gearBoxType = gearBoxType;
            _gearBoxTypeModifiedEvent?.Invoke(_gearBoxType);
        }

        /// <summary>
        /// Restores the racing line, hotspots, braking, drift and gearbox; the steering assistance
        /// keeps its value.
        /// </summary>
        public void SetDefaultValues()
        {
            _racingLineEnabled = false;
            _preferredHotspots = new int[PlayerInputManager.instance.maxPlayerCount];
            _assistanceBraking = 0.0f;
            _assistanceDrift = 0.0f;
            _gearBoxType = GearBoxType.Automatic;
        }

        /// <summary>
        /// Rebuilds the hotspot array and drops every assistance and gearbox listener. Racing line
        /// listeners are kept and are notified with the current flag.
        /// </summary>
        public override void Reset()
        {
            _racingLineVisibilityChangedEvent?.Invoke(_racingLineEnabled);
            _preferredHotspots = new int[PlayerInputManager.instance.maxPlayerCount];
            _assistancesModifiedEvent = null;
            _gearBoxTypeModifiedEvent = null;
        }

        protected override void SerializeVersionned(ISerializer serializer, GCU3GameSaveVersions serializedVersion)
        {
            serializer.Serialize(ref _racingLineEnabled, "racingLineEnabled");
            
            // Only saves of exactly this version hold a gamepad profile at this point; it is read
            // into a local variable and discarded, leaving this object unchanged.
            if (serializedVersion == GCU3GameSaveVersions.v1_gamepadProfile)
            {
                int unusedGamepadProfile = 0;
                serializer.Serialize(ref unusedGamepadProfile, "gamepadProfile");
            }
            
            if (serializedVersion >= GCU3GameSaveVersions.v3_preferredHotspotsAdded)
                serializer.Serialize(ref _preferredHotspots, "preferredHotspots");
            
            if (serializedVersion >= GCU3GameSaveVersions.v4_AssistancesMoved)
            {
                serializer.Serialize(ref _assistanceBraking, "assistanceBraking");
                serializer.Serialize(ref _assistanceSteering, "assistanceSteering");
                serializer.Serialize(ref _assistanceDrift, "assistanceDrift");
            }
            
            if (serializedVersion >= GCU3GameSaveVersions.v5_GearBoxAdded)
            {
                // The enum is serialized as its int value and cast back, so reordering or
                // renumbering GearBoxType members changes what saved numbers mean.
                int gearBoxType = (int)_gearBoxType;
                serializer.Serialize(ref gearBoxType, "_gearBoxType");
                _gearBoxType = (GearBoxType)gearBoxType;
            }
            
        }
    }
}
