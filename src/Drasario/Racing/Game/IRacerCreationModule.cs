/*
 * Abstract factory module that builds an IRacer from a race mode, a vehicle actor and racer data.
 * The view type defaults to UnRendered and the split view index to zero.
 */
using Drasario.Core.Game;
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;



namespace Drasario.Racing.Game
{
	public abstract class IRacerCreationModule : IGameModeModule
	{
		public IRacerCreationModule(IGameMode gameMode) : base(gameMode)
		{
		}

		public abstract IRacer CreateRacer(RaceMode raceMode, IVehicleActor actor, IRacerData racerData, RacerViewType viewType = RacerViewType.UnRendered, int splitViewIndex = 0);
	}
}
