using Drasario.Core.Game;

namespace Drasario.Racing.Game
{
    /// <summary>
    /// Replay module whose read and write checks both return false, so TryStartPlayReplay always
    /// returns false.
    /// </summary>
    public class VehicleGameModeReplayModule : IVehicleGameModeReplayModule
    {
        public VehicleGameModeReplayModule(IGameMode gameMode) : base(gameMode)
        {
        }

        public override bool CanReadReplay()
        {
            return false;
        }

        public override bool CanWriteReplay()
        {
            return false;
        }

        public override bool TryStartPlayReplay()
        {
            if (!CanReadReplay()) return false;

            return true;
        }

        void NotifyReplayStatusChanged(bool isStartingReplay)
        {
            // Returns without firing when no listener is subscribed.
            if(!CanNotifyThatReplayStatusChanged())
            {
                return;
            }
            
            // Both branches pass isStartingReplay through unchanged as the fired value.
            if(isStartingReplay != true)
            {
                FireReplayStatusEventChanged(false);
            }
            else if (isStartingReplay == true)
            {
                FireReplayStatusEventChanged(true);
            }
        }
    }
}
