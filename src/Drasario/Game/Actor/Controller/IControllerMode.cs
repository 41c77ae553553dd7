using UnityEngine;

namespace Drasario.Game.Actor.Controller
{
    /// <summary>
    /// A control mode asset. Modes are compared by asset reference, not by content.
    /// </summary>
    public abstract class IControllerMode : ScriptableObject
    {
        /// <summary>
        /// Applies this controller mode to a game controller module.  This will call the specific method and behaviour of the controller.
        /// </summary>
        /// <param name="gameControllerModule">The controller module that will receive the control mode call.</param>
        /// <returns>true when the module accepts and applies the method, false if the module is incompatible</returns>
        public abstract bool TryApplyControllerMode(IControllerModule gameControllerModule);
    }
}
