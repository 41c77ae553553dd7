/*
 * Declares the contract for a transition manager: a flag for whether a transition is running, plus
 * start and stop calls that each return a coroutine.
 */
using Drasario.Common;
using Drasario.Core.Game;


namespace Drasario.Core.UI
{
    public abstract class ITransitionManager : IGenericManager<ITransitionManager>
    {
        public abstract bool IsInTransition { get; }
        public abstract CoroutineEx StartTransition(GameModeRuntimeData runtimeData, bool canBeCut = true);
        public abstract CoroutineEx StopTransition(bool cut = false);
    }
}
