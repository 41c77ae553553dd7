/*
 * Game-mode module base for replays. Subclasses report whether replays can be read or written and
 * try to start playback, and they raise status changes through the protected fire method to
 * ReplayStatusChangedEvent listeners. Delete drops all listeners before deleting the base module.
 */
using System;
using Drasario.Core.Game;

namespace Drasario.Racing.Game
{
    public abstract class IVehicleGameModeReplayModule : IGameModeModule
    {
        Action<bool>  _replayStatusChangedEvent;
        public event Action<bool> ReplayStatusChangedEvent
        {
            add
            {
                // Removing before adding keeps each handler subscribed at most once, so
                // subscribing twice does not produce duplicate calls.
                _replayStatusChangedEvent -= value;
                _replayStatusChangedEvent += value;
            }
            remove
            {
                _replayStatusChangedEvent -= value;
            }
        }

        public IVehicleGameModeReplayModule(IGameMode gameMode) : base(gameMode)
        {
        }

        public abstract bool CanReadReplay();
        public abstract bool CanWriteReplay();

        public abstract bool TryStartPlayReplay();

        public override void Delete()
        {
            _replayStatusChangedEvent = null;
            base.Delete();
        }

        protected bool CanNotifyThatReplayStatusChanged()
        {
            return _replayStatusChangedEvent != null;
        }

        protected void FireReplayStatusEventChanged(bool isPlayingReplay)
        {
            _replayStatusChangedEvent?.Invoke(isPlayingReplay);
        }
    }
}
