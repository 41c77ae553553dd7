/*
 * Default creation module that builds its actor creator around the main vehicle factory of the
 * global actor factories manager. That manager must exist and be a VehicleActorFactoryManager when
 * the module is constructed.
 */
using Drasario.Core.Game;
using Drasario.Game.Actor;
using Drasario.Racing.Actor.VehicleActor;

namespace Drasario.Racing.Game
{
    public class VehicleActorCreationModule : IVehicleActorCreationModule
    {
        public VehicleActorCreationModule(IGameMode gameMode) : base(gameMode)
        {
        }

        public override IVehicleActorCreator CreateVehicleActorCreator()
        {
            return new VehicleActorCreator((IActorFactoriesManager.Instance as VehicleActorFactoryManager).GetMainVehicleFactory());
        }
    }
}
