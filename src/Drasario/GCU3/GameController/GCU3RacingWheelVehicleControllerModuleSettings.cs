/*
 * Settings whose CreateModule builds the GCU3 racing wheel vehicle controller module for a given
 * parent game controller and passes these settings to it.
 */
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;

namespace Drasario.GCU3.GameController
{
    public sealed class GCU3RacingWheelVehicleControllerModuleSettings : RacingWheelVehicleControllerModuleSettings
    {
        public override IControllerModule CreateModule(Drasario.Game.Actor.Controller.GameController parentGameController)
        {
            return new GCU3RacingWheelVehicleControllerModule(parentGameController, this);
        }
    }
}
