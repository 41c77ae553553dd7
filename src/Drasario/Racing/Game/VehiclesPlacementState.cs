/*
 * Game-mode state that starts race-start vehicle placement on entry and ends itself once placement
 * succeeds. The placing module is looked up once in the constructor; if the mode has none,
 * entering the state does nothing and the state never requests its end. On success, the AI
 * management module, when present, is told the vehicles are placed before the state ends; on
 * failure the state only logs and stays. The VehiclesPlaced handler is removed on exit, on FSM
 * stop and on delete, and stopping the FSM also cancels placement.
 */
using System;
using Drasario.Core.Game;
using Drasario.Common;


namespace Drasario.Racing.Game
{
    public class VehiclesPlacementState : IGameModeFsmState
    {
        IRaceStartPlacingModule _raceStartPlacingModule;
        protected IRaceStartPlacingModule RaceStartPlacingModule => _raceStartPlacingModule;

        public VehiclesPlacementState(int stateId, IVehicleGameMode gameMode, int nextStateId = Int32.MinValue) : base(stateId, gameMode, nextStateId)
        {
            gameMode.TryGetFirstModuleOfType(out _raceStartPlacingModule);
        }

        public override void Delete()
        {
            if (_raceStartPlacingModule != null)
            {
                _raceStartPlacingModule.VehiclesPlaced -= OnVehiclesPlaced;
            }

            _raceStartPlacingModule = null;

            base.Delete();
        }

        public override void OnFsmStopped()
        {
            if (_raceStartPlacingModule != null)
            {
                _raceStartPlacingModule.VehiclesPlaced -= OnVehiclesPlaced;
                _raceStartPlacingModule.CancelVehiclePlacement();
            }

            base.OnFsmStopped();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            if (_raceStartPlacingModule != null)
            {
                // Subscribing before placement starts lets a result raised synchronously inside
                // PlaceVehiclesForRaceStart still reach this state.
                _raceStartPlacingModule.VehiclesPlaced += OnVehiclesPlaced;

                _raceStartPlacingModule.PlaceVehiclesForRaceStart();
            }
        }

        public override void OnExitState()
        {
            if (_raceStartPlacingModule != null)
            {
                _raceStartPlacingModule.VehiclesPlaced -= OnVehiclesPlaced;
            }
            
            base.OnExitState();
        }

        protected virtual void OnVehiclesPlaced(IRaceStartPlacingModule raceStartPlacingModule, bool success)
        {
            if (!success)
            {
                Logger.LogError($"{GetType().Name}","The placing module failed to place the vehicles");
                return;
            }

            if (GameMode.TryGetFirstModuleOfType(out IRaceAiManagementModule aiManagementModule))
            {
                // The AI module is notified before the state ends, so it sees placed vehicles
                // while this state is still current.
                aiManagementModule.OnVehiclesPlaced();
            }

            RequestStateEnd();
        }
    }
}
