/*
 * CreateModule builds a DefaultRacingWheelControllerModule for the given game controller and
 * passes this settings object as its configuration.
 */
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public class DefaultRacingWheelControllerModuleSettings : RacingWheelVehicleControllerModuleSettings
    {
        public override IControllerModule CreateModule(GameController parentGameController)
        {
            return new DefaultRacingWheelControllerModule(parentGameController, this);
        }
    }
}
