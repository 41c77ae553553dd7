/*
 * Instant state that blocks or unblocks only the rewind action for each racer on entry, then ends
 * itself. activateInput chooses whether a GameMode-owned preventer is removed from or added to
 * each racer's VehicleRewindController.
 */
using Drasario.Core.Game;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;
using Drasario.Vehicle;
using Drasario.Racing.Controller;

namespace Drasario.GCU3.RaceMode
{
    public sealed class GCU3RewindInputManagementState : IGameModeFsmState
    {
        private bool _activateInput;
        private IRacersManagementModule _racersManagementModule;
        
        public GCU3RewindInputManagementState(int stateId,
                                              IGameMode gameMode,
                                              bool activateInput,
                                              int nextStateId = int.MinValue)
            : base(stateId, gameMode, nextStateId)
        {
            _activateInput = activateInput;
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
            
            // Walks racers by index up to RacersCount; the module must have been found in the
            // constructor.
            for (int i = 0; i < _racersManagementModule.RacersCount; i++)
            {
                IRacer racer = _racersManagementModule.GetRacerAtIndex(i);

                // Racers without controller data or a game controller are skipped.
                if (racer.ControllerData == null)
                {
                    continue;
                }
                
                Drasario.Game.Actor.Controller.GameController playerController = racer.ControllerData.GameController;
                
                if (playerController == null)
                {
                    continue;
                }

                if (_activateInput)
                {
                    // Racers whose game controller has no rewind action are left untouched.
                    if (playerController.TryGetActionController(out VehicleRewindController rewindController))
                    {
                        ((IBaseVehicleActionController)rewindController).RemovePreventer(GameMode, racer.VehicleActor.VehicleInputControllerActorModule.InputController as VehicleInputController);
                    }
                }
                else
                {
                    // Uses the same GameMode owner as removal; the input controller passes through
                    // an as cast, which yields null when it is not a VehicleInputController.
                    if (playerController.TryGetActionController(out VehicleRewindController rewindController))
                    {
                        ((IBaseVehicleActionController)rewindController).AddPreventer(GameMode, racer.VehicleActor.VehicleInputControllerActorModule.InputController as VehicleInputController);
                    }
                }
            }

            // The end is requested in the same call, so the FSM moves on at once.
            RequestStateEnd();
        }
    }
}
