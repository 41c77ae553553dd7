namespace Drasario.Racing.Controller
{
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// Class that handles DorvoliaRevosim controller mode.
    /// </summary>
    public class DorvoliaRevosimControllerMode : IControllerMode
    {
        /// <summary>
        /// No setup is needed for this mode, so it always succeeds.
        /// </summary>
        public override bool TryApplyControllerMode(IControllerModule gameControllerModule)
        {
            return true;
        }
    }
}
