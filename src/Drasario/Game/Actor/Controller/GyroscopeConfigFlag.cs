/*
 * Member-less marker flag; a GameControllerConfig tests for its presence by type.
 */
namespace Drasario.Game.Actor.Controller
{
    public class GyroscopeConfigFlag : IGameControllerConfigFlag
    {
    }
}
