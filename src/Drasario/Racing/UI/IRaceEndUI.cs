/*
 * Abstract end-of-race menu whose subclasses report visibility and handle retry, quit and
 * next-race requests.
 */
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.Racing.Game;

namespace Drasario.Racing.UI
{
    public abstract class IRaceEndUI : IMenu, IToggleableUI
    {
        public abstract bool IsShown { get; }
        public abstract void RequestRaceRetry();
        public abstract void RequestRaceQuit();
        public abstract void RequestNextRace();
    }
}
