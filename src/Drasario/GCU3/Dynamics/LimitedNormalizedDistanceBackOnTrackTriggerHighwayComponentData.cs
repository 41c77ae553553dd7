/*
 * ECS component wrapping a native limited normalized distance back-on-track trigger highway;
 * unlike the distance variant, its internal constructor takes only catalog data and no opponent
 * entity.
 */
using Drasario.GCU3.Catalogs;
using Unity.Entities;

namespace Drasario.GCU3.Dynamics
{
	public struct LimitedNormalizedDistanceBackOnTrackTriggerHighwayComponentData : IComponentData
	{
		public NativeLimitedNormalizedDistanceBackOnTrackTriggerHighway NativeLimitedNormalizedDistanceBackOnTrackTriggerHighway;
		
		internal LimitedNormalizedDistanceBackOnTrackTriggerHighwayComponentData(LimitedNormalizedDistanceBackOnTrackTriggerHighwayData limitedNormalizedDistanceBackOnTrackTriggerHighwayData)
		{
			NativeLimitedNormalizedDistanceBackOnTrackTriggerHighway = new NativeLimitedNormalizedDistanceBackOnTrackTriggerHighway(limitedNormalizedDistanceBackOnTrackTriggerHighwayData);
		}
	}
}
