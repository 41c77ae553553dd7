/*
 * Settings whose CreateModule returns a new GCU3 gamepad vehicle controller module for the parent,
 * passing these settings along.
 */
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;

namespace Drasario.GCU3.GameController
{
    public sealed class GCU3GamepadVehicleControllerModuleSettings : GamepadVehicleControllerModuleSettings
    {
        public override IControllerModule CreateModule(Drasario.Game.Actor.Controller.GameController parentGameController)
        {
            return new GCU3GamepadVehicleControllerModule(parentGameController, this);
        }
    }
}
