/*
 * Moves a hand IK target so it follows the steering wheel, and animates it to the gearbox and back
 * when the vehicle's gearbox raises shift events. Update places the target according to
 * _animationState. OnGearBoxEvent, subscribed in the constructor, is the only place that starts a
 * transition, while the MoveToward methods advance a shared timer and hand the state on when it
 * reaches the duration. A gear change from the wheel runs CycleToGearBox, then SwitchToGearBox,
 * and ends in IsOnGearBox, where the target holds still until a later event sends it back through
 * SwitchToSteeringWheel. Cycle gearboxes are never subscribed, so their hand stays on the wheel.
 */
using System;
using Drasario.GCU3.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle;
using Drasario.Vehicle.DOTS;
using UnityEngine;

namespace Drasario.GCU3.Pilot
{
    public class IKSteeringWheelTargetFollower : IKTargetFollower
    {
        #region Variables

        /// <summary>
        /// Offset from Follow, expressed in the steering wheel's local space so it turns with the
        /// wheel.
        /// </summary>
        private Vector3 _offset = Vector3.zero;
        private Transform _wheel = null;
        private Transform _gearBoxTransform = null;
        private VehicleActor _vehicleActor = null;
        private GearBoxType _vehicleGearBoxType;
        /// <summary>
        /// Length in seconds of each leg of a transition; with 0.6, the trip from wheel to gearbox
        /// (cycle leg plus switch leg) takes about 1.2 seconds.
        /// </summary>
        private float _gearBoxAnimationDuration = 0.6f;
        private float _animationTimer = 0f;
        private AnimationState _animationState = AnimationState.IsOnSteeringWheel;
        /// <summary>
        /// Starting at Reverse means the first event carrying any other ratio counts as a change in
        /// the checks of OnGearBoxEvent.
        /// </summary>
        private GearBoxRatio _currentGearBoxRatio = GearBoxRatio.Reverse;

        #endregion

        #region Nested Enums

        private enum AnimationState
        {
            IsOnSteeringWheel = 0,    // For no animation or an animation that does not require the steering wheel (ex: eject) 
            SwitchToGearBox = 1,      // for an animation that goes to a gearbox shifting animation 
            SwitchToSteeringWheel = 2, // for an animation that goes back to the steering wheel from the gearbox animation state
            CycleToGearBox = 3,       // for an animation that goes to a gearbox shifting to another gear animation state
            /// <summary>
            /// Update has no case for this state, so the target keeps the last pose
            /// MoveTowardGearBox gave it until OnGearBoxEvent sends it back.
            /// </summary>
            IsOnGearBox = 4,          // for the animation that is locked during the gearbox shifting animation state
        }

        #endregion

        #region Constructor / Destructor

        public IKSteeringWheelTargetFollower(VehicleActor vehicleActor, Transform target, Transform follow, Transform steeringWheel, 
                                             Transform gearBoxFollow, Vector3 offset, Vector3 gearboxOffset) : base(target, follow)
        {
            _wheel = steeringWheel;
            _offset = offset;
            _gearBoxTransform = gearBoxFollow;
            _vehicleActor = vehicleActor;

            // Without a gearbox transform the gearbox type is never read and no event is
            // registered, so the follower only tracks the wheel.
            if (_gearBoxTransform != null)
            {
                GearboxTypeVehicleDescriptionExtension gearboxTypeVehicleDescriptionExtension = _vehicleActor.VehicleModel.VehicleDescription.GetExtension<GearboxTypeVehicleDescriptionExtension>();
                _vehicleGearBoxType = gearboxTypeVehicleDescriptionExtension.GearBoxType;

                // Returning before the subscription leaves _animationState at IsOnSteeringWheel
                // for the follower's whole life.
                if (_vehicleGearBoxType == GearBoxType.Cycle)
                {
                    return;
                }

                if (_vehicleActor.DynamicsModule != null && _vehicleActor.HasDynamics)
                {
                    _vehicleActor.DynamicsModule.RegisterToGearBoxEvent(OnGearBoxEvent);
                }
            }
        }

        public override void Dispose()
        {
            _wheel = null;
            _offset = Vector3.zero;

            if (_gearBoxTransform != null && _vehicleActor.DynamicsModule != null && _vehicleActor.HasDynamics)
            {
                _vehicleActor.DynamicsModule.UnregisterToGearBoxEvent(OnGearBoxEvent);
            }

            _gearBoxTransform = null;
            _vehicleActor = null;
        }

        #endregion

        #region API

        public override void Update(float deltaTime)
        {
            if (!Enabled)
            {
                return;
            }

            if (Target == null || Follow == null)
            {
                return;
            }

            switch (_animationState)
            {
                case AnimationState.IsOnSteeringWheel:
                    {
                        // Example: with _offset (0, 0.1, 0) the target sits 0.1 units along the
                        // wheel's local up from Follow, however far the wheel has turned.
                        Target.position = Follow.position + _wheel.TransformDirection(_offset);
                        Target.rotation = Follow.rotation;
                    }
                    break;
                case AnimationState.CycleToGearBox:
                    MoveTowardGearBoxCycle(deltaTime);
                    break;
                case AnimationState.SwitchToSteeringWheel:

                    MoveTowardSteeringWheel(deltaTime);
                    break;
                case AnimationState.SwitchToGearBox:

                    MoveTowardGearBox(deltaTime);
                    break;
            }
        }

        #endregion

        #region Private Methods

        private void MoveTowardSteeringWheel(float deltaTime)
        {
            // Once the timer reaches the duration, a final call with timer equal to duration gives
            // a lerp factor of 1. This snaps the target exactly onto the wheel before the state
            // returns to IsOnSteeringWheel and the timer is cleared.
            if (_animationTimer >= _gearBoxAnimationDuration)
            {
                MoveTowardTarget(Follow, _wheel, _gearBoxAnimationDuration, _gearBoxAnimationDuration);
                _animationState = AnimationState.IsOnSteeringWheel;
                _animationTimer = 0;

                return;
            }

            // The timer is sampled before it is advanced, so the first frame of a leg uses factor
            // 0 and leaves the target where it is.
            MoveTowardTarget(Follow, _wheel, _gearBoxAnimationDuration, _animationTimer);
            _animationTimer += deltaTime;

        }

        /// <summary>
        /// Same timing and gearbox destination as MoveTowardGearBox, but on completion it hands
        /// over to SwitchToGearBox, so a gear change from the wheel runs two full legs.
        /// </summary>
        private void MoveTowardGearBoxCycle(float deltaTime)
        {
            if (_animationTimer >= _gearBoxAnimationDuration)
            {
                MoveTowardTarget(_gearBoxTransform, null, _gearBoxAnimationDuration, _gearBoxAnimationDuration);
                _animationState = AnimationState.SwitchToGearBox;
                _animationTimer = 0;

                return;
            }

            MoveTowardTarget(_gearBoxTransform, null, _gearBoxAnimationDuration, _animationTimer);
            _animationTimer += deltaTime;
        }
        
        /// <summary>
        /// Ends in IsOnGearBox, after which Update no longer moves the target.
        /// </summary>
        private void MoveTowardGearBox(float deltaTime)
        {
            if (_animationTimer >= _gearBoxAnimationDuration)
            {
                MoveTowardTarget(_gearBoxTransform, null, _gearBoxAnimationDuration, _gearBoxAnimationDuration);
                _animationState = AnimationState.IsOnGearBox;
                _animationTimer = 0;

                return;
            }

            MoveTowardTarget(_gearBoxTransform, null, _gearBoxAnimationDuration, _animationTimer);
            _animationTimer += deltaTime;

        }

        #region Predictive Animation

        private bool IsAboutToShiftGearUp(NativeEngine nativeEngine)
        {
            // Example: with RedLineRpsWithScale at 100, the up-shift prediction fires once
            // Velocity reaches 90.
            return nativeEngine.Velocity >= nativeEngine.RedLineRpsWithScale * 0.9f;
        }

        private bool IsAboutToShiftGearDown(NativeEngine nativeEngine)
        {
            // Example: with IdleVelocityWithOscillator at 20, the down-shift prediction fires at
            // Velocity 28 or below, that is within 40 percent above idle.
            return nativeEngine.Velocity <= nativeEngine.IdleVelocityWithOscillator + (nativeEngine.IdleVelocityWithOscillator * 0.4f);
        }

        /// <summary>
        /// Turns gearbox events into state changes. After skipping mid-transition states it checks,
        /// in order, the Sequential rule, a plain ratio change while on the wheel, and finally the
        /// engine-speed prediction that decides whether the hand stays at or leaves the gearbox.
        /// </summary>
        private void OnGearBoxEvent(GearBoxEventArgs gearBoxEvents)
        {
            //Block the animation state while its in the middle of the 2 keyframe positions of the hands from the steering wheel and the gearbox
            if (_animationState == AnimationState.SwitchToGearBox ||
                _animationState == AnimationState.SwitchToSteeringWheel ||
                _animationState == AnimationState.CycleToGearBox)
            {
                return;
            }

            //This is for the gearbox type that has a sequential modifier like H-pattern
            if (_vehicleGearBoxType == GearBoxType.Sequential)
            {
                // A shift between two non-neutral ratios sends the hand to the wheel; the timer is
                // not reset here, but each transition clears it on finishing, so it is already
                // zero in the states that get this far.
                if (_currentGearBoxRatio != GearBoxRatio.Neutral && gearBoxEvents.Ratio != GearBoxRatio.Neutral)
                {
                    _currentGearBoxRatio = gearBoxEvents.Ratio;
                    _animationState = AnimationState.SwitchToSteeringWheel;
                    return;
                }
            }

            // A ratio change while the hand is on the wheel starts the two-leg trip to the
            // gearbox.
            if (_currentGearBoxRatio != gearBoxEvents.Ratio && _animationState == AnimationState.IsOnSteeringWheel)
            {
                _currentGearBoxRatio = gearBoxEvents.Ratio;
                _animationTimer = 0;
                _animationState = AnimationState.CycleToGearBox;
                return;
            }

            NativeEngine nativeEngine = _vehicleActor.DynamicsModule.Dynamics.NativeEngine;

            // Reached when the ratio is unchanged or the hand is already on the gearbox; the
            // stored ratio is updated before the MaxRatioId comparison.
            _currentGearBoxRatio = gearBoxEvents.Ratio;
            bool isAboutToShiftOverride = IsAboutToShiftGearDown(nativeEngine);
            // The up-shift prediction is skipped once the ratio reaches MaxRatioId, while the
            // down-shift prediction always applies.
            if (_currentGearBoxRatio < _vehicleActor.DynamicsModule.Dynamics.DynamicsData.GearBoxData.MaxRatioId)
            {
                isAboutToShiftOverride |= IsAboutToShiftGearUp(nativeEngine);
            }

            // && binds tighter than ||, so this reads (prediction and not Neutral) or Reverse;
            // Reverse keeps the hand on the gearbox whatever the engine speed.
            if (isAboutToShiftOverride && gearBoxEvents.Ratio != GearBoxRatio.Neutral || _currentGearBoxRatio == GearBoxRatio.Reverse)
            {
                // Apart from IsOnGearBox, only IsOnSteeringWheel with an unchanged ratio reaches
                // here, so this starts a single SwitchToGearBox leg without the cycle leg.
                if (_animationState != AnimationState.IsOnGearBox)
                {
                    _animationTimer = 0;
                    _animationState = AnimationState.SwitchToGearBox;
                }
            }
            else
            {
                // When no prediction holds, a hand resting on the gearbox returns to the wheel,
                // and a hand already on the wheel stays there.
                if (_animationState == AnimationState.IsOnGearBox)
                {
                    _animationTimer = 0;
                    _animationState = AnimationState.SwitchToSteeringWheel;
                }
            }
        }

        #endregion

        /// <summary>
        /// Lerps the IK target from its current pose toward target by timer/duration. Because the
        /// start point moves each frame, the motion eases out: at duration 0.6 and timer 0.3 the
        /// target covers half the remaining distance that frame. The wheel argument only chooses
        /// whether the offset, turned by _wheel, is added.
        /// </summary>
        private void MoveTowardTarget(Transform target, Transform wheel, float duration, float timer)
        {
            // Also returns when _wheel is null, including for gearbox moves that do not add the
            // offset.
            if (Target == null || target == null || _wheel == null)
            {
                return;
            }

            if (wheel != null)
            {
                Target.position = Vector3.Lerp(Target.position, target.position + _wheel.TransformDirection(_offset), timer / duration);
            }
            else
            {
                Target.position = Vector3.Lerp(Target.position, target.position, timer / duration);
            }

            Target.rotation = Quaternion.Lerp(Target.rotation, target.rotation, timer / duration);
        }

        #endregion
    }
}
