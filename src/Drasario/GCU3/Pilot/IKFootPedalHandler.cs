/*
 * Drives the pilot's feet onto the vehicle pedals. For each side it finds an IK target under the
 * pilot and a pedal transform under the vehicle, both by names from the settings, and adds an
 * IKTargetFollower module pairing them, which the base Update then ticks. Enable and Disable also
 * switch every layer of the first RigBuilder found under the pilot, so the rig and the module
 * updates go on and off together.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace Drasario.GCU3.Pilot
{
    public sealed class IKFootPedalHandler : IIKHandler
    {
        public IKFootPedalHandler(PilotIKAnimationsSettings settings, Transform pilotTransform, Transform vehicleTransform)
        {
            _vehicleTransform = vehicleTransform;
            _pilotTransform = pilotTransform;
            _settings = settings;

            // GetComponentInChildren searches the pilot and its descendants; the layers toggled by
            // Enable and Disable all come from this one builder.
            _rigBuilder = _pilotTransform.GetComponentInChildren<RigBuilder>();

            InitializeModules();
        }

        public override void Dispose()
        {
            // References are dropped before base.Dispose, which disposes the followers.
            _rigBuilder = null;
            _vehicleTransform = null;
            _pilotTransform = null;
            _settings = null;

            base.Dispose();
        }

        public override void Enable()
        {
            base.Enable();

            foreach (RigLayer rigLayer in _rigBuilder.layers)
            {
                rigLayer.active = true;
            }
        }

        public override void Disable()
        {
            foreach (RigLayer rigLayer in _rigBuilder.layers)
            {
                rigLayer.active = false;
            }

            base.Disable();
        }

        /// <summary>
        /// Lookups run in the order left target, left pedal, right target, right pedal, and the
        /// first missing one logs an error and stops. A missing left transform leaves no modules; a
        /// missing right transform leaves only the left follower, so the handler runs with one
        /// foot.
        /// </summary>
        private void InitializeModules()
        {
            Transform leftFootIKTransform = _pilotTransform.FindChildRecursively(_settings.PedalIKTargetLeft);

            if (leftFootIKTransform == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Driver>(this.GetType().Name, "IK transform " + _settings.PedalIKTargetLeft + " not found. IK fail to init.");
                return;
            }
            Transform leftFootTransformOnVehicle = _vehicleTransform.FindChildRecursively(_settings.PedalHandleLeft);

            if (leftFootTransformOnVehicle == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Driver>(this.GetType().Name, "IK transform " + _settings.PedalHandleLeft + " not found. IK fail to init.");
                return;
            }

            AddModule(new IKTargetFollower(leftFootIKTransform, leftFootTransformOnVehicle));

            Transform rightFootIKTransform = _pilotTransform.FindChildRecursively(_settings.PedalIKTargetRight);

            if (rightFootIKTransform == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Driver>(this.GetType().Name, "IK transform " + _settings.PedalIKTargetRight + " not found. IK fail to init.");
                return;
            }

            Transform rightFootTransformOnVehicle = _vehicleTransform.FindChildRecursively(_settings.PedalHandleRight);

            if (rightFootTransformOnVehicle == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Driver>(this.GetType().Name, "IK transform " + _settings.PedalHandleRight + " not found. IK fail to init.");
                return;
            }

            AddModule(new IKTargetFollower(rightFootIKTransform, rightFootTransformOnVehicle));
        }

        private RigBuilder _rigBuilder = null;

        private Transform _vehicleTransform = null;
        private Transform _pilotTransform = null;
        private PilotIKAnimationsSettings _settings = null;
    }
}
