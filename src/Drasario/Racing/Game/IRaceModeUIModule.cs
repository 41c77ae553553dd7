/*
 * Abstract game-mode module whose implementations schedule creation of the race UI from a prefab
 * and return an async operation to track it.
 */
using Drasario.Common;
using Drasario.Core.Game;

using UnityEngine;



namespace Drasario.Racing.Game
{
	public abstract class IRaceModeUIModule : IGameModeModule
	{
		public IRaceModeUIModule(IGameMode gameMode) : base(gameMode)
		{
    	}


		public abstract IAsyncOperation ScheduleRaceUICreation(GameObject raceModeUiPrefab);
	}
}
