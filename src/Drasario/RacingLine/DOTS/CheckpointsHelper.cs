/*
 * Defines a crossing direction enum and two components that hold an initial checkpoint id and an
 * initial lap value.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
	public enum CheckpointIntersectionDirection
	{
		/// <summary>
		/// Undefined is 0, so a default-initialized value reads as Undefined.
		/// </summary>
		Undefined = 0,
		Forward,
		Backward,
	}

	public struct InitialCrossedCheckpoint : IComponentData
	{
		public CheckpointId id;
	}

	public struct InitialRacingLineLap : IComponentData
	{
		public short value;
	}
}
