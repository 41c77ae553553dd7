/*
 * Unity asset holding the GCU3 vehicle module settings, set in the Inspector through serialized
 * private fields and exposed through read-only properties. GCU3VehicleActorBuilder reads the
 * pilot, pilot animation, countdown camera, back-on-track and opponent AR entries, while
 * DisplayVehicleActorBuilder reads only the interior view parameters.
 */
using Drasario.GCU3.Camera;
using Drasario.GCU3.Pilot;
using Drasario.GCU3.Race;
using Drasario.GCU3.RaceMode;
using UnityEngine;

namespace Drasario.GCU3.Vehicle
{
    public sealed class GCU3VehicleActorAdditionalSettings : ScriptableObject
    {
        [SerializeField, Header("Pilot")]
        private PilotActorModuleSettings _pilotSettings;
        [SerializeField]
        private PilotIKAnimationsSettings _pilotIKSettings;
        [SerializeField]
        private PilotWheelAnimationSettings _pilotWheelAnimationSettings;

        [SerializeField, Header("Countdown")]
        private CountdownCameraActorModuleSettings _countdownSettings;

        /// <summary>
        /// Has no Header of its own, so the Inspector shows it under the Countdown heading.
        /// </summary>
        [SerializeField]
        private VehicleInteriorViewActorModuleParameters _vehicleInteriorViewActorModuleParameters;

        [SerializeField, Header("Back on Track")]
        private HighwayBackOnTrackTriggerActorModuleSettings _highwayBackOnTrackModuleSettings;

        [SerializeField, Header("AR")]
        private OpponentRacerARActorModuleParameters _opponentRacerARActorModuleParameters;

        public CountdownCameraActorModuleSettings CountdownCameraSettings => _countdownSettings;
        public PilotActorModuleSettings PilotActorModuleSettings => _pilotSettings;
        public PilotIKAnimationsSettings PilotIKAnimationsSettings => _pilotIKSettings;
        /// <summary>
        /// The property name differs from the field it returns; the builder passes it to
        /// PilotWheelAnimationActorModule.
        /// </summary>
        public PilotWheelAnimationSettings PilotWheelAnimationActorModuleSettings => _pilotWheelAnimationSettings;
        public VehicleInteriorViewActorModuleParameters VehicleInteriorViewActorModuleParameters => _vehicleInteriorViewActorModuleParameters;
        public HighwayBackOnTrackTriggerActorModuleSettings HighwayBackOnTrackTriggerActorModuleSettings => _highwayBackOnTrackModuleSettings;
        public OpponentRacerARActorModuleParameters OpponentRacerARActorModuleParameters => _opponentRacerARActorModuleParameters;
    }
}
