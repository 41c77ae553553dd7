/*
 * CreateModule builds a DefaultDorvoliaRevosimControllerModule for the given game controller and
 * passes this settings object as its configuration.
 */
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public class DefaultDorvoliaRevosimControllerModuleSettings : DorvoliaRevosimVehicleControllerModuleSettings
    {
        public override IControllerModule CreateModule(GameController parentGameController)
        {
            return new DefaultDorvoliaRevosimControllerModule(parentGameController, this);
        }
    }
}
