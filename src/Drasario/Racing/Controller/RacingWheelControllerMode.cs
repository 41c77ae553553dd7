namespace Drasario.Racing.Controller
{
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// Class that handles racing wheel controller mode.
    /// </summary>
    public class RacingWheelControllerMode : IControllerMode
    {
        /// <summary>
        /// No setup is needed for racing wheel mode, so it always succeeds.
        /// </summary>
        public override bool TryApplyControllerMode(IControllerModule gameControllerModule)
        {
            return true;
        }
    }
}
