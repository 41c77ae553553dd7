namespace Drasario.Racing.Controller
{
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// Class that handles virtual wheel controller mode.
    /// </summary>
    public sealed class VirtualWheelControllerMode : IControllerMode
    {
        /// <summary>
        /// Virtual wheel mode only works with a touch vehicle module. With any other module type
        /// the cast gives null and the method returns false.
        /// </summary>
        public override bool TryApplyControllerMode(IControllerModule gameControllerModule)
        {
            var touchModule = gameControllerModule as TouchVehicleControllerModule;
            if (touchModule == null)
            {
                return false;
            }

            touchModule.CurrentSteeringControlType = TouchVehicleControllerModule.SteeringControlType.VirtualWheel;
            return true;
        }
    }
}
