namespace Drasario.Racing.Controller
{
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// Class that handles joystick controller mode.
    /// </summary>
    public class JoystickControllerMode : IControllerMode
    {
        /// <summary>
        /// No setup is needed for joystick mode, so it always succeeds.
        /// </summary>
        public override bool TryApplyControllerMode(IControllerModule gameControllerModule)
        {
            return true;
        }
    }
}
