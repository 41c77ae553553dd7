/*
 * Declares the abstract contract for a race-mode module that turns race markers into checkpoints.
 * It exposes the checkpoints by index and by count, and raises an event once they exist.
 */
using Drasario.Core.Game;
using Drasario.Racing.Markers;
using Drasario.RacingLine;
using System;
using Object = UnityEngine.Object;



namespace Drasario.Racing.Game
{
	public abstract class IRaceCheckpointsManagementModule : IRaceModeModule
	{
		public abstract int RaceCheckpointsCount { get; }
		public abstract Checkpoint[] Checkpoints { get; }
		
		public abstract event Action CheckpointsCreated;

		public abstract bool TryConstructCheckpoints(RaceModeSettings raceModeSettings, out Checkpoint[] checkpoints);
		public abstract IRaceMarker GetRaceCheckpointByIndex(int checkpointIndex);
		public abstract bool AreCheckpointsCreated();

		public IRaceCheckpointsManagementModule(IGameMode gameMode) : base(gameMode)
		{
		}
		
	}
}
