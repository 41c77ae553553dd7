namespace Drasario.Racing.Controller
{
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// Class that handles gamepad controller mode.
    /// </summary>
    public sealed class GamepadControllerMode : IControllerMode
    {
        /// <summary>
        /// No setup is needed for gamepad mode, so it always succeeds.
        /// </summary>
        public override bool TryApplyControllerMode(IControllerModule gameControllerModule)
        {
            return true;
        }
    }
}
