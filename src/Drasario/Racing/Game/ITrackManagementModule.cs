/*
 * Abstract module for track handling whose implementations warm up track and terrain streaming,
 * each returning an async operation.
 */
using Drasario.Racing.Markers;
using Drasario.RacingLine;

using Drasario.Common;
using Drasario.Core.Game;

using Unity.Mathematics;



namespace Drasario.Racing.Game
{
	public abstract class ITrackManagementModule : IGameModeModule
	{
		public abstract IAsyncOperation WarmUpTrackStreaming();
		public abstract IAsyncOperation WarmUpTerrainStreaming();
		
		public ITrackManagementModule(IGameMode gameMode) : base(gameMode)
		{
		}
	}
}
