/*
 * Siren and horn control handler with an enable switch, a reset, and an update attempt that
 * returns a bool.
 */
using Drasario.Common;
using Drasario.Game.Actor.Controller;

namespace Drasario.Racing.Controller
{
    public interface ISirenHornControlHandler : IControlHandler, IDeletable
    {
        bool IsSirenHornActionsHandlerEnabled { get; set; }

        void ResetSirenHorn();

        bool TryUpdateSirenHorn();
    }
}
