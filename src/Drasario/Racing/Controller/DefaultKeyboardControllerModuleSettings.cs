/*
 * CreateModule builds a DefaultKeyboardControllerModule for the given game controller and passes
 * this settings object as its configuration.
 */
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public class DefaultKeyboardControllerModuleSettings : KeyboardVehicleControllerModuleSettings
    {
        public override IControllerModule CreateModule(GameController parentGameController)
        {
            return new DefaultKeyboardControllerModule(parentGameController, this);
        }
    }
}
