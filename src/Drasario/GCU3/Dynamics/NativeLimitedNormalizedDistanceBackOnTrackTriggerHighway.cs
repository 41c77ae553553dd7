using Drasario.GCU3.Catalogs;
using Drasario.RacingLine.DOTS;
using Drasario.Vehicle.DOTS;

namespace Drasario.GCU3.Dynamics
{
	/// <summary>
	/// Lets a back on track request stand only while the player's normalized traveled distance lies
	/// between the minimum and the maximum; outside that window the request is dropped.
	/// </summary>
	public struct NativeLimitedNormalizedDistanceBackOnTrackTriggerHighway
	{
		public float MinimumNormalizedDistanceToTrigger;
		public float MaximumNormalizedDistanceToTrigger;

		internal NativeLimitedNormalizedDistanceBackOnTrackTriggerHighway(LimitedNormalizedDistanceBackOnTrackTriggerHighwayData limitedNormalizedDistanceBackOnTrackTriggerHighwayData)
		{
			MinimumNormalizedDistanceToTrigger = limitedNormalizedDistanceBackOnTrackTriggerHighwayData.MinimumNormalizedDistanceToTrigger;
			MaximumNormalizedDistanceToTrigger = limitedNormalizedDistanceBackOnTrackTriggerHighwayData.MaximumNormalizedDistanceToTrigger;
		}

		/// <summary>
		/// The window holds no state between frames, so there is nothing to clear.
		/// </summary>
		public void Reset()
		{
		}

		internal void Update(
			ref NativeBackOnTrackExecutionContext nativeBackOnTrackExecutionContext,
			NativeVehicleDynamics nativeVehicleDynamics,
			RacingLineContainer racingLineContainer,
			RacingLineRegistrationData racingLineRegistrationData,
			RacingLineLap racingLineLap,
			RacingLineNormalizedTraveledDistance racingLineNormalizedTraveledDistance)
		{
			float normalizedDistance = racingLineNormalizedTraveledDistance.normalizedDistance;
			if (normalizedDistance < MinimumNormalizedDistanceToTrigger || normalizedDistance > MaximumNormalizedDistanceToTrigger)
			{
				nativeBackOnTrackExecutionContext.IsBackOnTrackRequired = false;
			}
		}
	}
}
