/*
 * Music control handler with an enable switch, a reset, and an update attempt that returns a bool.
 */
using Drasario.Common;
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public interface IMusicControlHandler : IControlHandler, IDeletable
    {
        bool IsMusicActionsHandlerEnabled { get; set; }

        void ResetMusic();

        bool TryUpdateMusic();
    }
}
