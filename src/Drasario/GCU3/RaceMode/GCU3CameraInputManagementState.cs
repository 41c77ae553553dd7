/*
 * Does one pass over all racers on entering and then ends at once, acting as a single step in the
 * game mode state machine. For each racer that has controller data, a game controller and a
 * VehicleCameraController, it either adds or removes a camera preventer, depending on the flag
 * fixed at construction. The preventer is keyed by the game mode and the vehicle's input
 * controller. The racers module is looked up once, when the state is built.
 */
using Drasario.Core.Game;
using Drasario.Game.Actor;
using Drasario.Game.Actor.Controller;
using Drasario.Racing.Controller;
using Drasario.Racing.Game;
using Drasario.Racing.Racer;

namespace Drasario.GCU3.RaceMode
{
    using GameController = Drasario.Game.Actor.Controller.GameController;
    public sealed class GCU3CameraInputManagementState : IGameModeFsmState
    {
        private bool _activateInput = false;
        private IRacersManagementModule _racersManagementModule;

        public GCU3CameraInputManagementState(int stateId, IGameMode gameMode, bool activateInput,
            int nextStateId = int.MinValue) : base(stateId, gameMode, nextStateId)
        {
            _activateInput = activateInput;
            // The result of the lookup is not checked, and OnEnterState uses the module without a
            // null test, so the game mode must already hold an IRacersManagementModule when this
            // state is created.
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

            for (int i = 0; i < _racersManagementModule.RacersCount; i++)
            {
                IRacer racer = _racersManagementModule.GetRacerAtIndex(i);
                // Racers without controller data have no game controller to reach, so they are
                // left as they are.
                if (racer.ControllerData == null)
                    continue;

                GameController controller = racer.ControllerData.GameController;
                if (controller != null)
                {
                    if (_activateInput)
                    {
                        if (controller.TryGetActionController(out VehicleCameraController vehicleCameraController))
                        {
                            // The pair passed here must match the pair given to AddPreventer for
                            // the same racer, or that racer's camera stays blocked.
                            vehicleCameraController.RemovePreventer(GameMode, racer.VehicleActor.VehicleInputControllerActorModule.InputController);
                        }
                    }
                    else
                    {
                        if (controller.TryGetActionController(out VehicleCameraController vehicleCameraController))
                        {
                            vehicleCameraController.AddPreventer(GameMode, racer.VehicleActor.VehicleInputControllerActorModule.InputController);
                        }
                    }
                }
            }

            // The state ends in the same call that entered it, so nothing waits on this state.
            RequestStateEnd();
        }
    }
}
