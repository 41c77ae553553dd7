/*
 * Runs the duel phase of a race: entering the state starts the race and listens for the duel
 * module's finish event, which ends the state. Initialize must run before OnEnterState, because it
 * looks up the module in the current game mode; if there is none it only logs.
 */
using System;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.GCU3.Race;
using Drasario.Racing;
using Drasario.Racing.Game;

namespace Drasario.GCU3.RaceMode
{
    /// <summary>
    /// Game state used during a Duel Race. Tracks the end of the race thanks the the module.
    /// </summary>
    public class GCU3DuelRaceState : IGameModeFsmState
    {
        private DuelRaceModeModule _duelRaceModeModule;

        public GCU3DuelRaceState(int stateId, IVehicleGameMode gameMode, int nextStateId = Int32.MinValue) : base(stateId, gameMode, nextStateId)
        {
        }

        public override void Delete()
        {
            // Delete can run after Initialize found no module, so the handler is removed only when
            // one was found.
            if(_duelRaceModeModule != null)
            {
                _duelRaceModeModule.OnDuelFinished -= OnDuelFinished;
                _duelRaceModeModule = null;
            }
            base.Delete();
        }

        public override void Initialize()
        {
            base.Initialize();

            if (!GameModeManager.Instance.CurrentGameMode.TryGetFirstModuleOfType(out _duelRaceModeModule))
            {
                IDrasarioLogger.LogError<GCU3Tags.RaceModes.Duel>("No [DuelRaceModeModule] found ! You can't have this state without the module !");
                return;
            }
        }

        public override void OnExitState()
        {
            // Unsubscribing on exit keeps a later duel finish from ending this state again once it
            // has been left.
            _duelRaceModeModule.OnDuelFinished -= OnDuelFinished;
            base.OnExitState();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            var raceMode = GameMode as Drasario.Racing.Game.RaceMode;
            raceMode.StartRace();

            _duelRaceModeModule.OnDuelFinished += OnDuelFinished;
        }

        private void OnDuelFinished()
        {
            RequestStateEnd();
        }
    }
}
