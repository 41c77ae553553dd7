/*
 * Ends the race state once every local player has crossed the finish, so a race with several local
 * players waits for all of them; with one local player the base class handles checkpoints
 * unchanged.
 */
using System.Threading.Tasks;
using Drasario.GCU3.Game;
using Drasario.GCU3.Race;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.RaceMode
{
    public sealed class ClassicRaceState
        : GCU3RaceState
    {
        private int _playerFinished = 0;
        /// <summary>
        /// Read once from the race mode data in the constructor; stays 1 when the game mode is not
        /// an IGCU3RaceMode.
        /// </summary>
        private int _localPlayerCount = 1;
        private int _endRaceDelay = 3000;

        public ClassicRaceState(int stateId, Drasario.Racing.Game.IVehicleGameMode gameMode, int endRaceDelay, int nextStateId = int.MinValue)
            : base(stateId, gameMode, nextStateId)
        {
            if (gameMode is IGCU3RaceMode gcu3Gamemode)
            {
                _localPlayerCount = gcu3Gamemode.RaceModeData.GetLocalPlayerCount();
            }
            _endRaceDelay = endRaceDelay;
        }

        public override void OnEnterState()
        {
            base.OnEnterState();
            // Reset so that a retried race counts finishes from zero.
            _playerFinished = 0;
        }

        protected override async void OnCheckpointPassed(Drasario.Racing.Racer.RacerLapData data)
        {
            if (_localPlayerCount == 1)
            {
                base.OnCheckpointPassed(data);
            }
            else if (IsActive && data.isEnd && data.racer.VehicleActor.IsControlledByPlayer)
            {
                // With two local players, the first finish puts that racer on autopilot and sets
                // the count to 1; the second makes it 2, waits the end delay, and then ends the
                // state.
                _playerFinished++;

                GCU3RaceModeHelpers.SetPlayerAutopilot(data.racer);

                if (_playerFinished == _localPlayerCount)
                {
                    await Task.Delay(_endRaceDelay);
                    RequestStateEnd();
                }
            }
        }
    }
}
