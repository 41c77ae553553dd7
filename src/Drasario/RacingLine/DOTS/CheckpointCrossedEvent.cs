/*
 * Data passed when an entity crosses a checkpoint: the entity, an elapsed time, the crossed and
 * next checkpoint ids, lap and race finish flags, and the lap index and count. A delegate type
 * receives this data by value.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
	public struct CheckpointCrossedEventData
	{
		public Entity entity;
		public float elapsedTime;
		public CheckpointId checkpointId;
		public CheckpointId nextCheckpointId;
		public bool isLapFinished;
		public bool isRaceFinished;
		public short lapIndex;
		public short lapCount;
	}

	public delegate void CheckpointCrossedEventDelegate( CheckpointCrossedEventData checkpointCrossedEventData );
}
