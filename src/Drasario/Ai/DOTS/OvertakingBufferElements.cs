/*
 * Defines the two per-opponent buffer elements used by the overtaking logic: a candidate snapshot
 * rebuilt from avoidance data, and a target record kept across calls. A target is built from a
 * candidate and later refreshed from matching candidates through CopyData. The refresh replaces
 * only the measured values, so status, priority, sides and cancel time survive each update. Both
 * buffers keep up to five elements inside the entity's chunk before Unity Entities moves them to
 * separate storage.
 */
using Unity.Entities;

namespace Drasario.Ai.DOTS
{
	/// <summary>
	/// Candidate data for the overtaking system, basically represents a valid opponent for overtake.
	/// </summary>
	[InternalBufferCapacity(5)]
	public struct OvertakingCandidateData : IBufferElementData
	{
		// --- Basic Data ---
		public float clr;
		public float timeToCollision;
		public float noseToTail;
		public float pathRelativeDistance;
		public float pathRelativeLateralDeviation;
		public float vehicleHalfWidth;
		public float longitudinalVelocity;
		public float followSpeed;
		// --- Booleans ---
		public bool isOpponentOnSide;
		public bool isOpponentOnSameLane;
		public bool isEligibleForFollowSpeed;
		// --- Id ---
		public AiBehaviourId id;
		
		/// <summary>
		/// All-zero record with a null id, returned when an opponent is rejected as a candidate.
		/// </summary>
		public static readonly OvertakingCandidateData NULL = new OvertakingCandidateData
		{
			clr = 0f,
			followSpeed = 0f,
			id = AiBehaviourId.NULL,
			isEligibleForFollowSpeed = false,
			isOpponentOnSameLane = false,
			isOpponentOnSide = false,
			longitudinalVelocity = 0f,
			noseToTail = 0f,
			pathRelativeDistance = 0f,
			pathRelativeLateralDeviation = 0f,
			timeToCollision = 0f,
			vehicleHalfWidth = 0f
		};
	}
	
	
	/// <summary>
	/// Target data for overtake systems.
	/// </summary>
	[InternalBufferCapacity(5)]
	public struct OvertakingTargetData : IBufferElementData
	{
		// --- Float fields ---
		public float clr;
		public float timeToCollision;
		public float noseToTail;
		public float pathRelativeDistance;
		public float pathRelativeLateralDeviation;
		public float vehicleHalfWidth;
		/// <summary>
		/// Set to float.MinValue when the target is created.
		/// </summary>
		public float lastCancelTime;
		public float longitudinalVelocity;
		public float followSpeed;
		/// <summary>
		/// Recomputed on every targeting pass and used as the sort key, highest value first.
		/// </summary>
		public float targetPriority;
		// --- bool fields ---
		public bool isOpponentOnSide;
		public bool isOpponentOnSameLane;
		public bool useFollowSpeed;
		public bool isEligibleForFollowSpeed;
		// --- Id and enum fields ---
		public AiBehaviourId id;
		/// <summary>
		/// Current step of the overtaking state machine for this target.
		/// </summary>
		public OvertakingTargetStatus status;
		/// <summary>
		/// Written by the corridor fitting pass; starts as None.
		/// </summary>
		public OvertakingSide possibleOvertakingSides;
		public OvertakingSide preferredOvertakingSide;

		/// <summary>
		/// The chained this() zeroes every field first, then the id and measured values are copied
		/// from the candidate.
		/// </summary>
		public OvertakingTargetData(OvertakingCandidateData overtakingCandidateData, OvertakingTargetStatus status)
			: this()
		{
			this.id = overtakingCandidateData.id;
			CopyData(in overtakingCandidateData);

			this.useFollowSpeed = false;
			this.lastCancelTime = float.MinValue;
			this.status = status;
			this.possibleOvertakingSides = OvertakingSide.None;
			this.preferredOvertakingSide = OvertakingSide.None;
			this.targetPriority = 0f;
		}

		/// <summary>
		/// Copies only measured values; id, status, priority, sides, follow-speed flag and cancel
		/// time are left untouched so state persists across refreshes.
		/// </summary>
		public void CopyData(in OvertakingCandidateData overtakingCandidateData)
		{
			this.clr = overtakingCandidateData.clr;
			this.timeToCollision = overtakingCandidateData.timeToCollision;
			this.noseToTail = overtakingCandidateData.noseToTail;
			this.pathRelativeDistance = overtakingCandidateData.pathRelativeDistance;
			this.isOpponentOnSide = overtakingCandidateData.isOpponentOnSide;
			this.isOpponentOnSameLane = overtakingCandidateData.isOpponentOnSameLane;
			this.pathRelativeLateralDeviation = overtakingCandidateData.pathRelativeLateralDeviation;
			this.vehicleHalfWidth = overtakingCandidateData.vehicleHalfWidth;
			this.longitudinalVelocity = overtakingCandidateData.longitudinalVelocity;
			this.followSpeed = overtakingCandidateData.followSpeed;
			this.isEligibleForFollowSpeed = overtakingCandidateData.isEligibleForFollowSpeed; 
		}
	}
}
