/*
 * Resets a vehicle's wall impact context in the ECS world whenever the current race mode restarts
 * the race. The module stores the vehicle's entity when initialized, subscribes to the race mode's
 * restart event once attached, and unsubscribes when removed. Only a racing race mode is listened
 * to, so under any other game mode the module does nothing on restart.
 */
using Drasario.Core.Game;
using Drasario.DOTS;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Game;
using Drasario.Vehicle.DOTS;
using Unity.Entities;

namespace Drasario.GCU3
{
    public class WallImpactActorModule : IActorModule
    {
        private Entity _entity;
        private Drasario.Racing.Game.RaceMode _raceMode;

        public void Activate()
        {
        }

        public void Deactivate()
        {
        }

        public void Delete()
        {
        }

        public void OnModuleAdded(IActorModule addedModule)
        {
        }

        public void OnModuleAttached()
        {
            var world = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld();
            // The cast yields null for other game modes, and the null checks here and in
            // OnModuleRemoved rely on that.
            _raceMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode as Drasario.Racing.Game.RaceMode;

            if (_raceMode != null)
            {
                _raceMode.RestartRace += OnRaceRestart;
            }
        }

        public void OnModuleDetached()
        {
        }

        public void OnModuleRemoved(IActorModule removedModule)
        {
            if (_raceMode != null)
            {
                _raceMode.RestartRace -= OnRaceRestart;
                // Clearing the reference lets a second removal skip the unsubscribe.
                _raceMode = null;
            }
        }

        public void InitializeModule(IVehicleActor vehicleActor)
        {
            // The entity is read once here, and the restart handler uses it later without asking
            // the actor again.
            _entity = vehicleActor.DynamicsModule.Dynamics.EntityECS;
           
        }

        private void OnRaceRestart()
        {
            var entityManager = BaseSceneSingleton<CommonDOTSManager, SingletonNotAutoCreatable>.Instance.GetMainWorld().EntityManager;
            // Cars without the wall impact component are skipped on restart.
            if (!entityManager.HasComponent<WallImpactContextComponentData>(_entity))
            {
                return;
            }
            // The component is a struct copy, so the reset only takes effect once written back.
            var ecsData = entityManager.GetComponentData<WallImpactContextComponentData>(_entity);
            ecsData.NativeWallImpactContext.Reset();
            entityManager.SetComponentData(_entity, ecsData);
        }
    }
}
