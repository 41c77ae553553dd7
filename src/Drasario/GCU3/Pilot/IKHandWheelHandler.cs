/*
 * Sets up hand IK by building two follower modules, one per hand, each tying an IK target on the
 * pilot to a handle transform on the vehicle's steering wheel. Lookups run in a fixed order
 * (steering wheel, gear box, left target and handle, then right target and handle), and the first
 * one missing is logged and ends initialization, which can leave the left follower added without
 * the right one. The gear box transform goes only to the follower on the gear box's side of the
 * wheel. Enable and Disable switch the pilot rig's layers on and off around the base calls.
 */
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using UnityEngine;
using UnityEngine.Animations.Rigging;

namespace Drasario.GCU3.Pilot
{
    /// <summary>
    /// Makes the hands follow the wheel handles; the hand on the gear box side also receives the
    /// gear box transform.
    /// </summary>
    public sealed class IKHandWheelHandler : IIKHandler
    {
        public IKHandWheelHandler(PilotIKAnimationsSettings settings, Transform pilotTransform, VehicleActor vehicleActor)
        {
            // All fields must be assigned before InitializeModules runs, because it reads the
            // vehicle transform, pilot transform, actor and settings.
            _vehicleTransform = vehicleActor.transform;
            _vehicleActor = vehicleActor;
            _pilotTransform = pilotTransform;
            _settings = settings;

            // The RigBuilder is searched among the pilot's children, and its layers are the ones
            // that Enable and Disable toggle.
            _rigBuilder = _pilotTransform.GetComponentInChildren<RigBuilder>();

            InitializeModules();
        }

        public override void Dispose()
        {
            _rigBuilder = null;
            _vehicleTransform = null;
            _pilotTransform = null;
            _settings = null;

            base.Dispose();
        }

        public override void Enable()
        {
            base.Enable();

            // Layers are turned on after the base enable, while Disable turns them off before the
            // base disable, so the two calls mirror each other.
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
        /// The point is taken into the wheel's local space, so a gear box at local x = -0.2 returns
        /// true and is handed to the left hand.
        /// </summary>
        private bool IsTransformLeftFromTransform(Transform transformToCheck, Transform leftOrRightObject)
        {
            // A negative local X relative to the steering wheel counts as left; exactly zero
            // counts as right.
            return transformToCheck.InverseTransformPoint(leftOrRightObject.position).x < 0 ? true : false;
        }

        private void InitializeModules()
        {
            // A missing steering wheel or gear box stops initialization here.
            Transform steeringWheelTransform = _vehicleTransform.FindChildRecursively(_settings.SteeringWheelTransformName);

            if (steeringWheelTransform == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Driver>(this.GetType().Name, "IK transform " + _settings.SteeringWheelTransformName + " not found. IK fail to init.");
                return;
            }

            Transform gearBoxTransform = _vehicleTransform.FindChildRecursively(_settings.GearBox);

            if (gearBoxTransform == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Driver>(this.GetType().Name, "IK transform " + _settings.GearBox + " not found. IK fail to init.");
                return;
            }

            // Check if gear box is left or right, this will determine the hand to follow gearbox
            bool isGearBoxLeft = IsTransformLeftFromTransform(steeringWheelTransform, gearBoxTransform);

            // The IK targets are searched under the pilot, while the wheel handles are searched
            // under the vehicle.
            Transform leftHandIKTransform = _pilotTransform.FindChildRecursively(_settings.SteeringWheelIKTargetLeft);

            if (leftHandIKTransform == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Driver>(this.GetType().Name, "IK transform " + _settings.SteeringWheelIKTargetLeft + " not found. IK fail to init.");
                return;
            }

            Transform leftHandTransformOnWheel = _vehicleTransform.FindChildRecursively(_settings.SteeringWheelHandleLeft);

            if (leftHandTransformOnWheel == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Driver>(this.GetType().Name, "IK transform " + _settings.SteeringWheelHandleLeft + " not found. IK fail to init.");
                return;
            }

            // Only the hand on the gear box's side gets the gear box transform; the other hand is
            // passed null.
            if (isGearBoxLeft)
            {
                // Each follower gets the wheel transform and its own side's handle offset, but
                // both followers share GearBoxOffset even when passed a null gear box.
                AddModule(new IKSteeringWheelTargetFollower(_vehicleActor, leftHandIKTransform, leftHandTransformOnWheel, steeringWheelTransform, gearBoxTransform, _settings.SteeringWheelHandleLeftOffset, _settings.GearBoxOffset));
            }
            else
            {
                AddModule(new IKSteeringWheelTargetFollower(_vehicleActor, leftHandIKTransform, leftHandTransformOnWheel, steeringWheelTransform, null, _settings.SteeringWheelHandleLeftOffset, _settings.GearBoxOffset));
            }

            Transform rightHandIKTransform = _pilotTransform.FindChildRecursively(_settings.SteeringWheelIKTargetRight);

            if (rightHandIKTransform == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Driver>(this.GetType().Name, "IK transform " + _settings.SteeringWheelIKTargetRight + " not found. IK fail to init.");
                return;
            }

            Transform rightHandTransformOnWheel = _vehicleTransform.FindChildRecursively(_settings.SteeringWheelHandleRight);

            if (rightHandTransformOnWheel == null)
            {
                IDrasarioLogger.LogError<GCU3Tags.Driver>(this.GetType().Name, "IK transform " + _settings.SteeringWheelHandleRight + " not found. IK fail to init.");
                return;
            }

            // The same isGearBoxLeft value decides both branches, so when both followers are
            // created exactly one of them holds gearBoxTransform.
            if (isGearBoxLeft)
            {
                AddModule(new IKSteeringWheelTargetFollower(_vehicleActor, rightHandIKTransform, rightHandTransformOnWheel, steeringWheelTransform, null, _settings.SteeringWheelHandleRightOffset, _settings.GearBoxOffset));
            }
            else
            {
                AddModule(new IKSteeringWheelTargetFollower(_vehicleActor, rightHandIKTransform, rightHandTransformOnWheel, steeringWheelTransform, gearBoxTransform, _settings.SteeringWheelHandleRightOffset, _settings.GearBoxOffset));
            }
        }

        private RigBuilder _rigBuilder = null;

        private Transform _vehicleTransform = null;
        private Transform _pilotTransform = null;
        private PilotIKAnimationsSettings _settings = null;
        /// <summary>
        /// The actor is kept so that it can be passed to every follower module created in
        /// InitializeModules.
        /// </summary>
        private VehicleActor _vehicleActor = null;
    }
}
