/*
 * CreateModule builds a DefaultJoystickControllerModule for the given game controller and passes
 * this settings object as its configuration.
 */
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public class DefaultJoystickControllerModuleSettings : JoystickVehicleControllerModuleSettings
    {
        public override IControllerModule CreateModule(GameController parentGameController)
        {
            return new DefaultJoystickControllerModule(parentGameController, this);
        }
    }
}
