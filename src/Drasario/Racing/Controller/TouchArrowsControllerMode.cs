namespace Drasario.Racing.Controller
{
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// Class that handles touch wheel arrows controller mode.
    /// </summary>
    public sealed class TouchArrowsControllerMode : IControllerMode
    {
        /// <summary>
        /// Arrows mode only works with a touch vehicle module. With any other module type the cast
        /// gives null and the method returns false.
        /// </summary>
        public override bool TryApplyControllerMode(IControllerModule gameControllerModule)
        {
            var touchModule = gameControllerModule as TouchVehicleControllerModule;
            if (touchModule == null)
            {
                return false;
            }

            touchModule.CurrentSteeringControlType = TouchVehicleControllerModule.SteeringControlType.TouchArrows;
            return true;
        }
    }
}
