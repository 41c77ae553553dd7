/*
 * CreateModule builds a DefaultGamepadControllerModule for the given game controller and passes
 * this settings object as its configuration.
 */
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public class DefaultGamepadControllerModuleSettings : GamepadVehicleControllerModuleSettings
    {
        public override IControllerModule CreateModule(GameController parentGameController)
        {
            return new DefaultGamepadControllerModule(parentGameController, this);
        }
    }
}
