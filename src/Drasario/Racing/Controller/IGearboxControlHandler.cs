/*
 * Gearbox control handler with an enable switch and shift-up and shift-down flags.
 */
using Drasario.Game.Actor;
using Drasario.Game.Actor.Controller;
using Drasario.Common;

namespace Drasario.Racing.Controller
{
    public interface IGearboxControlHandler : IControlHandler, IDeletable
    {
        bool IsGearboxHandlerEnabled { get; set; }

        bool ShiftUp { get; }
        bool ShiftDown { get; }

      
    }
}
