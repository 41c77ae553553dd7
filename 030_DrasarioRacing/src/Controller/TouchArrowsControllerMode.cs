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
        /// gives null and the assignment throws.
        /// </summary>
        public override bool TryApplyControllerMode(IControllerModule gameControllerModule)
        {
            (gameControllerModule as TouchVehicleControllerModule).CurrentSteeringControlType = TouchVehicleControllerModule.SteeringControlType.TouchArrows;
            return true;
        }
    }
}
