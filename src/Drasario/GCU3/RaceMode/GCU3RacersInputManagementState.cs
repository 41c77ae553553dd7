/*
 * Instant state that blocks or unblocks every racer's inputs on entry, then requests its own end.
 * activateInput chooses removal or addition of preventers, GameMode is passed as their owner, and
 * the applier selects which preventers apply, All by default.
 */
using Drasario.Core.Game;
using Drasario.Racing.Game;
using Drasario.Common.Inputs;
using Drasario.Racing.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Controller;
using Drasario.Vehicle;
using UnityEngine;

namespace Drasario.GCU3.RaceMode
{
    public sealed class GCU3RacersInputManagementState : IGameModeHierarchicalFsmState
    {
        private bool                                    _activateInput;
        private IRacersManagementModule.PreventerApplier _preventerApplier;
        private IRacersManagementModule                 _racersManagementModule;

        public GCU3RacersInputManagementState(int stateId, IGameMode gameMode, bool activateInput, int nextStateId = int.MinValue, IRacersManagementModule.PreventerApplier preventerApplier = IRacersManagementModule.PreventerApplier.All)
            : base(stateId, gameMode, nextStateId)
        {
            _activateInput = activateInput;
            _preventerApplier = preventerApplier;

            // The module is used in OnEnterState without a check, so it must be found here.
            gameMode.TryGetFirstModuleOfType(out _racersManagementModule);
        }

        public override void Delete()
        {
            _racersManagementModule = null;
            
            base.Delete();
        }

        public override void OnEnterState()
        {
            base.OnEnterState();

            if (_activateInput)
            {
                // Removal passes the same GameMode owner as addition, so an activating instance
                // undoes what a deactivating one added.
                _racersManagementModule.RemovePreventerToAllInputsForAllRacers(GameMode, _preventerApplier);
            }
            else
            {
                _racersManagementModule.AddPreventerToAllInputsForAllRacers(GameMode, _preventerApplier);
            }
            
            // Ending in the same call makes this a pass-through step in the FSM.
            RequestStateEnd();
        }
    }
}
