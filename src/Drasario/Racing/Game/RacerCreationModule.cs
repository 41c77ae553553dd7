/*
 * Creates racers by passing all arguments to RacerFactory.Create.
 */
using Drasario.Racing.Actor.VehicleActor;
using Drasario.Racing.Racer;
using UnityEngine;
using Drasario.Common;
using Drasario.Core.Game;

namespace Drasario.Racing.Game
{
	public sealed class RacerCreationModule : IRacerCreationModule
	{
		//---------------------------------------------------------------------
		#region Construction/Destruction
		//---------------------------------------------------------------------

		public RacerCreationModule(IGameMode gameMode) : base(gameMode) { }

		#endregion

		//---------------------------------------------------------------------
		#region IRacerCreationModule methods implementation
		//---------------------------------------------------------------------

		public override IRacer CreateRacer(RaceMode raceMode, IVehicleActor actor, IRacerData racerData, RacerViewType viewType = RacerViewType.UnRendered, int splitViewIndex = 0)
		{
			// With defaults the racer is created unrendered and with split view index 0.
			return RacerFactory.Create(raceMode, actor, racerData, viewType, splitViewIndex);
		}

		#endregion
	}
}
