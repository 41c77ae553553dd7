/*
 * Checks whether the running game mode matches a required context, and can add a load operation to
 * a queued batch before start. IsContextCorrect reads the current mode from GameModeManager,
 * rejects a null mode and defers to the subclass test. OnPreStartEvent adds GetLoadOperation's
 * result to the queue only when one exists.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using Drasario.Core.Game;

namespace Drasario.Game.OnBoarding
{
    public abstract class IForcedGameModeContext
    {
        //================================================================================
        protected abstract bool IsGameModeContextCorrect(ref IGameMode currentGameMode);

        //================================================================================
        public bool IsContextCorrect()
        {
            IGameMode currentGameMode = GameModeManager.Instance.CurrentGameMode;

            if (currentGameMode == null)
            {
                return false;
            }

            return IsGameModeContextCorrect(ref currentGameMode);
        }

        //================================================================================

        internal void OnPreStartEvent(ref QueuedAsyncOperations item)
        {
            IAsyncOperation asyncOperation = GetLoadOperation();

            // The default GetLoadOperation returns null, so by default nothing is queued.
            if (asyncOperation != null)
            {
                item.AddOperation(asyncOperation);
            }
        }

        protected virtual IAsyncOperation GetLoadOperation()
        {
            return null;
        }

        /// <summary>
        /// Subclasses build the mode's info and data and report through the return value whether
        /// they could.
        /// </summary>
        public abstract bool TryCreateGameModeInfoAndGameModeData(out GameModeInfo gameModeInfo, out IGameModeData gameModeData);
    }
}
