namespace Drasario.Racing.Controller
{
    using Drasario.Game.Actor.Controller;

    /// <summary>
    /// Class that handles keyboard controller mode.
    /// </summary>
    public sealed class KeyboardControllerMode : IControllerMode
    {
        /// <summary>
        /// No setup is needed for keyboard mode, so it always succeeds.
        /// </summary>
        public override bool TryApplyControllerMode(IControllerModule gameControllerModule)
        {
            return true;
        }
    }
}
