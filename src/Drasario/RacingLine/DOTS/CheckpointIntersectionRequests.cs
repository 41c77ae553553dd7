/*
 * Classifies where something lies relative to a checkpoint, and wraps internal intersection bounds
 * in an ECS component.
 */
using System.Runtime.CompilerServices;
using Drasario.RacingLine.DOTS.Mathematics;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Physics;
using Unity.Physics.Systems;
using UnityEngine.Assertions;

namespace Drasario.RacingLine.DOTS
{
	public enum CheckpointIntersectionState
	{
		/// <summary>
		/// Undefined is 0, so a default-initialized value reads as Undefined.
		/// </summary>
		Undefined = 0,
		Ahead,
		Behind,
		Intersection,
	}

	public struct CheckpointIntersectionBoundsContainer : IComponentData
	{
		internal CheckpointIntersectionBounds bounds;
	}
}
