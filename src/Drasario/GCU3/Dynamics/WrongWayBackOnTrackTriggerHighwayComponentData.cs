using Drasario.GCU3.Catalogs;
using Unity.Entities;

namespace Drasario.GCU3.Dynamics
{
	/// <summary>
	/// Holds the native wrong-way trigger data for a return to track; it takes no opponent entity.
	/// </summary>
	public struct WrongWayBackOnTrackTriggerHighwayComponentData : IComponentData
	{
		public NativeWrongWayBackOnTrackTriggerHighway NativeBackOnTrackTriggerHighway;

		internal WrongWayBackOnTrackTriggerHighwayComponentData(WrongWayBackOnTrackTriggerHighwayData wrongWayBackOnTrackTriggerHighwayData)
		{
			NativeBackOnTrackTriggerHighway = new NativeWrongWayBackOnTrackTriggerHighway(wrongWayBackOnTrackTriggerHighwayData);
		}
	}
}
