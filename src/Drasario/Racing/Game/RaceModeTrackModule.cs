/*
 * Concrete track module whose lifecycle overrides only call the base. Both warm-up methods return
 * null instead of an async operation.
 */
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.Game;
using UnityEngine;



namespace Drasario.Racing.Game
{
	public class RaceModeTrackModule : ITrackManagementModule
	{	   
		public RaceModeTrackModule(IGameMode gameMode) : base(gameMode)
		{
		}
		
		public override void OnGameModeStart()
		{
			base.OnGameModeStart();
		}

		public override void OnGameModePostStop()
		{
			base.OnGameModePostStop();
		}

		public override IAsyncOperation WarmUpTrackStreaming()
		{
			return null;
		}
		
		public override IAsyncOperation WarmUpTerrainStreaming()
		{
			return null;
		}
	}
}
