/*
 * Wraps a RacingLine value as an entity component, and describes one sampled point with its gate
 * link, tag mask, position, normal and lateral deviation.
 */
using System;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine.Assertions;

namespace Drasario.RacingLine.DOTS
{
	public struct RacingLineContainer : IComponentData
	{
		public RacingLine racingLine;
	}

	public struct RacingLineDataPoint
	{
		public RacingLineGateLinkId gateLinkId;
		public int tagMask;
		public float3 position;
		public float3 normal;

		[Obsolete("This value is not set. Use the ratio computed in the baked data of the racing line.")]
		public float ratioToNextNode;
		public float lateralDeviation;
	}
}
