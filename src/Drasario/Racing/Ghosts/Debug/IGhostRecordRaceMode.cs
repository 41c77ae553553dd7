/*
 * Race mode base for recording ghosts. During pre-start it queues the player racer vehicle
 * creation as a required async operation. It also builds a module set covering vehicle and racer
 * creation, racer management, ranking, and the ghost and hero ghost record handlers. Subclasses
 * extend the set through AddProjectSpecificModules, which runs after every built-in module has
 * been added.
 */
using Drasario.Common;
using Drasario.Racing.Game;
using Drasario.Racing.Ghosts;

namespace Drasario.Racing.Ghosts.Debug
{
    public abstract class IGhostRecordRaceMode : RaceMode
    {
        protected override void OnGameModePreStart(ref QueuedAsyncOperations gameModeRequiredOperations)
        {
            base.OnGameModePreStart(ref gameModeRequiredOperations);

            // The scheduling call may return null, and only a non-null operation is added to the
            // required operations.
            IAsyncOperation createVehiclesOperation = SchedulePlayerRacerVehiclesCreation();

            if (createVehiclesOperation != null)
            {
                gameModeRequiredOperations.AddOperation(createVehiclesOperation);
            }
        }

        protected override void BuildModules()
        {
            base.BuildModules();

            IRaceModeVehiclesCreationModule vehiclesCreationModule = new RaceModeVehiclesCreationModule(this);

            // Actor creation is added before racer creation, and both live inside the single
            // vehicles-creation module registered next.
            vehiclesCreationModule.AddSubModule(new VehicleActorCreationModule(this));
            vehiclesCreationModule.AddSubModule(new RacerCreationModule(this));
            TryAddModule(vehiclesCreationModule);

            RacersManagementModule racersManagementModule = new RacersManagementModule(this);
            TryAddModule(racersManagementModule);

            IRaceModeRankingModule rankingModule = new RaceModeRankingModule(this);
            TryAddModule(rankingModule);

            TryAddModule(new GhostRecordHandlerModule(this));
            TryAddModule(new HeroGhostRecordHandlerModule(this, false));

            AddProjectSpecificModules();
        }

        protected virtual void AddProjectSpecificModules()
        {
        }
    }
}
