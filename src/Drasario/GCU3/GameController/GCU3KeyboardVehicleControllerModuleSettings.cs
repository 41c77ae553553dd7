/*
 * Settings whose CreateModule returns a new GCU3 keyboard vehicle controller module for the
 * parent, passing these settings along.
 */
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;

namespace Drasario.GCU3.GameController
{
    public sealed class GCU3KeyboardVehicleControllerModuleSettings : KeyboardVehicleControllerModuleSettings
    {
        public override IControllerModule CreateModule(Drasario.Game.Actor.Controller.GameController parentGameController)
        {
            return new GCU3KeyboardVehicleControllerModule(parentGameController, this);
        }
    }
}
