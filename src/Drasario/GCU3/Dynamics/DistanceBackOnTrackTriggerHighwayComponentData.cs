/*
 * ECS component wrapping a native distance back-on-track trigger highway, built from catalog data
 * together with an opponent entity that is passed into the native constructor.
 */
using Drasario.GCU3.Catalogs;
using Unity.Entities;

namespace Drasario.GCU3.Dynamics
{
	public struct DistanceBackOnTrackTriggerHighwayComponentData : IComponentData
	{
		public NativeDistanceBackOnTrackTriggerHighway NativeBackOnTrackTriggerHighway;
		
		internal DistanceBackOnTrackTriggerHighwayComponentData(DistanceBackOnTrackTriggerHighwayData distanceBackOnTrackTriggerHighwayData, Entity opponentEntity)
		{
			NativeBackOnTrackTriggerHighway = new NativeDistanceBackOnTrackTriggerHighway(distanceBackOnTrackTriggerHighwayData, opponentEntity);
		}
	}
}
