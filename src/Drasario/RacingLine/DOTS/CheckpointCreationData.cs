/*
 * Bundles the two checkpoint ids and the four local center points of a checkpoint's intersection
 * bounds into one immutable value. The public constructor builds the bounds from the four points,
 * and the internal one takes a bounds value that is already built.
 */
using Unity.Entities;
using Unity.Mathematics;


namespace Drasario.RacingLine.DOTS
{
	public readonly struct CheckpointCreationData
	{
		internal readonly CheckpointIntersectionBounds bounds;

		public readonly CheckpointId lastCheckpointId;
		public readonly CheckpointId targetCheckpointId;

		public CheckpointCreationData(CheckpointId checkpointId, CheckpointId targetCheckpointId, float3 localFrontCenter, float3 localRightCenter, float3 localLeftCenter, float3 localRearCenter)
		{
			// The first id is stored as lastCheckpointId; the second is the target.
			this.lastCheckpointId = checkpointId;
			this.targetCheckpointId = targetCheckpointId;

			this.bounds = new CheckpointIntersectionBounds
						  {
							  LocalFrontCenter = localFrontCenter,
							  LocalRightCenter = localRightCenter,
							  LocalLeftCenter  = localLeftCenter,
							  LocalRearCenter  = localRearCenter,
						  };
		}

		internal CheckpointCreationData(CheckpointId checkpointId, CheckpointId targetCheckpointId, CheckpointIntersectionBounds bounds)
		{
			this.lastCheckpointId = checkpointId;
			this.targetCheckpointId = targetCheckpointId;
			this.bounds = bounds;
		}
	}
}
