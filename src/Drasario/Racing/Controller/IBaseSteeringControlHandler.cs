/*
 * Defines the shared update path for steering handlers. The public TryUpdate checks that the
 * controlled actor is a vehicle with CarDynamics, packs front-wheel, yaw and roll data into
 * SteeringControlInformation, and passes it to the protected TryUpdate(speed, info). By default
 * that hook ignores the data and calls the device-specific TryUpdate(speed). The racing wheel
 * subclass adds the reset check and shared input processing.
 */
using Drasario.Game.Actor;
using Drasario.Core;
using Drasario.Common;
using Drasario.Game.Actor.Controller;
using Drasario.Vehicle;
using Drasario.Racing.Actor.VehicleActor;
using Unity.Mathematics;

namespace Drasario.Racing.Controller
{
    public abstract class IBaseSteeringControlHandler : ISteeringControlHandler
    {
        /// <summary>
        /// _count takes the value 3, the number of zones before it; it is not a zone itself.
        /// </summary>
        public enum HorizontalZone
        {
            Left,
            Center,
            Right,
            _count
        }

        public abstract bool IsSteeringHandlerEnabled { get; set; }
        public abstract float SteeringPosition        { get; protected set; }

        public abstract void Delete();
        public abstract void Reset();

        public abstract void OnSteeringCommitted(ISteeringControlHandler committedHandler, bool isSteeringControlEnabled);
        public abstract float RetrieveRawInput();
        public abstract IControllerModule GetParentModule();

        protected abstract bool TryUpdate(Speed speed);
        protected abstract float GetDeviceSensitivity();

        /// <summary>
        /// Update the steering control handler <br/>
        /// Compute the steering position according to the device plugged and the current settings
        /// </summary>
        public virtual bool TryUpdate()
        {
            // Fails with a logged error when the actor is null, is not a vehicle, or has dynamics
            // that are not CarDynamics.
            IActor actor = GetParentModule().ParentGameController.Actor;

            if (actor != null && actor is IVehicleActor vehicleActor)
            {
                if (vehicleActor.DynamicsModule.Dynamics != null && vehicleActor.DynamicsModule.Dynamics is CarDynamics carDynamics)
                {
                    // The rumble offset is sin(roll) times the lateral hotspot offset of wheel 1.
                    SteeringControlInformation steeringControlInformation = new SteeringControlInformation
                    {
                        FrontLeftWheel = carDynamics.GetNativeWheel(0),
                        FrontRightWheel = carDynamics.GetNativeWheel(1),
                        YawAngularVelocity = carDynamics.YawVelocity,
                        VerticalOffsetFromRumble = math.sin(carDynamics.RollAngleInDeg * Constants.DegToRad) * carDynamics.GetNativeWheel(1).HotspotLocalPosition.x
                    };
                    
                    return TryUpdate(vehicleActor.DataModule.Speed, steeringControlInformation);
                }
            }

            IDrasarioLogger.LogError<RacingTags>("Can't apply steering to a non-VehicleActor.");
            return false;
        }

        /// <summary>
        /// The default ignores the vehicle data; overrides reach TryUpdate(speed) by calling this
        /// base method.
        /// </summary>
        protected virtual bool TryUpdate(Speed speed, SteeringControlInformation steeringControlInformation)
        {
            return TryUpdate(speed);
        }
        
        /// <summary>
        /// Default no-op for handlers with no device state to clear while disabled.
        /// </summary>
        public virtual void UpdateDisabled()
        {
        }
    }

    public abstract class IRacingWheelSteeringControlHandler : IBaseSteeringControlHandler
    {
        public abstract SteeringResetStrategy SteeringResetStrategy { get; set; }

        /// <summary>
        /// True only for SteeringResetStrategy.On; any other value means no reset.
        /// </summary>
        public bool IsSteeringResetNeeded()
        {
            return SteeringResetStrategy == SteeringResetStrategy.On;
        }

        /// <summary>
        /// Runs the input through RacingWheelManager when an instance exists, and otherwise returns
        /// it unchanged.
        /// </summary>
        protected float ProcessSteeringPosition(float rawInput)
        {
            return Core.Inputs.RacingWheelManager.HasInstance ? Core.Inputs.RacingWheelManager.Instance.ProcessSteeringInput(rawInput) : rawInput;
        }
    }
}
