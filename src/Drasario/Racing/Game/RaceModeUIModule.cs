/*
 * Concrete race UI module. Its post-stop hook only defers to the base, and ScheduleRaceUICreation
 * ignores the prefab and returns null rather than an async operation.
 */
using Drasario.Common;
using Drasario.Core.Game;

using UnityEngine;
using Application = UnityEngine.Device.Application;



namespace Drasario.Racing.Game
{
	public class RaceModeUIModule : IRaceModeUIModule
	{
		public RaceModeUIModule(IGameMode gameMode) : base(gameMode)
		{
		}

		public override void OnGameModePostStop()
		{
			base.OnGameModePostStop();
		}


		public override IAsyncOperation ScheduleRaceUICreation(GameObject raceModeUiPrefab)
		{
			return null;
		}
	}
}
