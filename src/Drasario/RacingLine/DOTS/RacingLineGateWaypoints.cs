using System.Runtime.CompilerServices;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// A struct to hold the waypoints of a gate. This struct is not an entity, it is data on a gate entity.
	/// </summary> 
	public readonly struct RacingLineGateWaypoints
	{
		/// <summary>
		/// Lateral limits of a gate, stored as scalars rather than positions.
		/// </summary>
		public readonly float              leftTrackLimit;
		public readonly float              rightTrackLimit;
		public readonly float              leftRacingLimit;
		public readonly float              rightRacingLimit;
		public readonly byte               flags;

		/// <summary>
		/// x holds the left limit and y the right.
		/// </summary>
		public float2 TrackLimits => new float2(this.leftTrackLimit, this.rightTrackLimit);
		public float2 RacingLimits => new float2(this.leftRacingLimit, this.rightRacingLimit);
		
		public RacingLineGateWaypoints(float leftTrackLimit, float rightTrackLimit, float leftRacingLimit, float rightRacingLimit, byte flags)
		{
			this.leftTrackLimit = leftTrackLimit;
			this.rightTrackLimit = rightTrackLimit;
			this.leftRacingLimit = leftRacingLimit;
			this.rightRacingLimit = rightRacingLimit;
			this.flags = flags;
		}
	}
}
