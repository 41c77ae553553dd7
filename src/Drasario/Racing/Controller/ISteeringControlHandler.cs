/*
 * Steering input types: a struct holding both front wheels, yaw angular velocity, rumble vertical
 * offset and total nominal self-aligned torque; an Off/On reset strategy with Off as the default;
 * and a steering handler with an enable switch, position, raw input, a commit callback and an
 * update for the disabled state.
 */
using Drasario.Game.Actor.Controller;
using Drasario.Game.Actor;
using Drasario.Common;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Vehicle.DOTS;

namespace Drasario.Racing.Controller
{
    public struct SteeringControlInformation
    {
        public NativeWheel FrontLeftWheel;
        public NativeWheel FrontRightWheel;
    
        public float YawAngularVelocity;
        public float VerticalOffsetFromRumble;
        public float TotalNominalSelfAlignedTorque;
    }
    
    public enum SteeringResetStrategy
    {
        Off,
        On
    }
    public interface ISteeringControlHandler : IControlHandler, IDeletable
    {
        bool IsSteeringHandlerEnabled { get; set; }
        float SteeringPosition { get; }

        void OnSteeringCommitted(ISteeringControlHandler committedHandler, bool isSteeringControlEnabled);
        void UpdateDisabled();

        float RetrieveRawInput();
    }
}
