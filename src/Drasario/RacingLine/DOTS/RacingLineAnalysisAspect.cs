/*
 * Declares an analysis event delegate, an enum whose only value is ComponentsCreated, and a struct
 * that pairs an entity with that event type.
 */
using Drasario.Serialization;
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine.Assertions;

namespace Drasario.RacingLine.DOTS
{
	public delegate void RacingLineAnalysisEventDelegate(RacingLineAnalysisEventType eventType);

	public enum RacingLineAnalysisEventType
	{
		ComponentsCreated
	}

	public struct RacinglineAnalysisEventData
	{
		public Entity entity;
		public RacingLineAnalysisEventType eventType;
	}
}
