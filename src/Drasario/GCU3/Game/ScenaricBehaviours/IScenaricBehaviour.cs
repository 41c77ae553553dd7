/*
 * Abstract MonoBehaviour base for scenario behaviours tied to a game mode. Initialize stores the
 * game mode exposed to subclasses, and Delete clears it. The public start, stop, pause and resume
 * calls each forward to a protected virtual hook that is empty by default, so subclasses override
 * only the hooks they need.
 */
using Drasario.Common;
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.Game.ScenaricBehaviours
{
    public abstract class IScenaricBehaviour : MonoBehaviour, IDeletable
    {
        protected IGameMode GameMode => _gameMode;
        
        public virtual void Delete()
        {
            _gameMode = null;
        }

        public virtual void Initialize(IGameMode gameMode)
        {
            _gameMode = gameMode;
        }

        public void OnGameModeStarted()
        {
            _OnGameModeStarted();
        }
        
        public void OnGameModeStopped()
        {
            _OnGameModeStopped();
        }
        
        public void OnGameModePaused()
        {
            _OnGameModePaused();
        }
        
        public void OnGameModeResumed()
        {
            _OnGameModeResumed();
        }

        protected virtual void _OnGameModeStarted(){}
        protected virtual void _OnGameModeStopped(){}
        protected virtual void _OnGameModePaused(){}
        protected virtual void _OnGameModeResumed(){}

        private IGameMode _gameMode;
    }
}
