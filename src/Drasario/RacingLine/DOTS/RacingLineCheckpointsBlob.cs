using System;
using System.Runtime.CompilerServices;
using Drasario.RacingLine.DOTS.Mathematics;
using Unity.Entities;
using Unity.Mathematics;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// A checkpoint id in a racing line, to be used when the precise value is not important.
	/// </summary>
	public struct CheckpointId
	{
		/// <summary>
		/// Sentinels sit at the top of the ushort range, so a track can only use checkpoint indices
		/// 0 to 65533.
		/// </summary>
		public static readonly CheckpointId NULL_ID = new CheckpointId(NULL_INDEX);
		public static readonly CheckpointId BEFORE_START_ID = new CheckpointId(BEFORE_START_INDEX);  // Before the start line crossing

		public const int NULL_INDEX = 0xFFFF;
		/// <summary>
		/// 65534, one below NULL_INDEX, so the two sentinels can never collide.
		/// </summary>
		public const int BEFORE_START_INDEX = 0xFFFF - 1;

		public ushort value;

		public CheckpointId(int integerValue)
		{
			// Convert.ToUInt16 throws OverflowException for negative values or values above 65535
			// rather than wrapping.
			this.value = Convert.ToUInt16(integerValue);
		}

		#region Operators ==
		/// <summary>
		/// Checks if two checkpoints are the same.
		/// </summary>
		/// <param name="id1">First checkpoint id.</param>
		/// <param name="id2">Second checkpoint id.</param>
		/// <returns>True if the two checkpoints are the same.</returns>
		public static bool operator ==(CheckpointId id1, CheckpointId id2)
		{
			return id1.value == id2.value;
		}

		/// <summary>
		/// Checks if two checkpoints are different.
		/// </summary>
		/// <param name="id1">First checkpoint id.</param>
		/// <param name="id2">Second checkpoint id.</param>
		/// <returns>True if the two checkpoints are different.</returns>
		public static bool operator !=(CheckpointId id1, CheckpointId id2)
		{
			return id1.value != id2.value;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is CheckpointId))
			{
				return false;
			}

			var id = (CheckpointId)obj;
			return value == id.value;
		}

		public override int GetHashCode()
		{
			// Offsetting by a constant keeps equal values hashing equally; it does not change the
			// distribution.
			return -1584136870 + value.GetHashCode();
		}
		#endregion
	}

	/// <summary>
	/// All the checkpoints data of the map.
	/// Storing them like that removes cache misses when accessing the data.
	/// All the data is at the same index as the corresponding checkpoint.
	/// </summary>
	/// <param name="checkpointsPlanes">The planes of each checkpoint</param>
	/// <param name="startCheckpointIndex">The index of the start checkpoint</param>
	/// <param name="endCheckpointIndex">The index of the end checkpoint</param>
	public struct CheckpointsBlob
	{
		public BlobArray<Plane>    checkpointsPlanes;
		public BlobArray<float3>   checkpointsPositions;
		public BlobArray<float>    thresholdCollisionRadius;
		public int startCheckpointIndex;
		public int endCheckpointIndex;
		public BlobArray<RacingLineRegistrationData> checkpointsRacingLineRegistrationData;
		public BlobArray<float> checkpointsDistanceToStartCheckpoint;
		public float startCheckpointDistanceToFirstGate;  // Distance between start checkpoint and first gate

		/// <summary>
		/// Defaults to false in a freshly built struct and is set only by OnDataInitialized.
		/// </summary>
		private bool _isInitialized;

		public int CheckpointsCount
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return this.checkpointsPlanes.Length; }
		}

		public bool IsInitialized
		{
			[MethodImpl(MethodImplOptions.AggressiveInlining)]
			get { return _isInitialized; }
		}

		/// <summary>
		/// This method is used to mark the data in order to avoid checks later
		/// </summary>
		public void OnDataInitialized()
		{
			_isInitialized = true;
		}

		#region Index and ids
		/// <summary>
		/// Get a checkpoint data index from a checkpoint id.
		/// </summary>
		/// <param name="id">A checkpoint id.</param>
		/// <returns>The index of the checkpoint data.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetCheckpointIndexFromId(CheckpointId id)
		{
			// Ids and indices are the same number. The sentinels come back as 65535 and 65534,
			// which are not valid array indices.
			return id.value;
		}

		/// <summary>
		/// Get a checkpoint id from its index.
		/// </summary>
		/// <param name="currentCheckpointIndex">A checkpoint index</param>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CheckpointId GetCheckpointIdFromIndex(int currentCheckpointIndex)
		{
			return new CheckpointId(currentCheckpointIndex);
		}
		#endregion

		#region Checkpoint getters
		/// <summary>
		/// Get the next checkpoint id of the given checkpoint id.
		/// </summary>
		/// <param name="currentCheckpointId">A checkpoint id.</param>
		/// <returns>The next checkpoint id of id.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CheckpointId GetNextCheckpointId(CheckpointId currentCheckpointId)
		{
			int index = this.GetCheckpointIndexFromId(currentCheckpointId);
			int nextI = this.GetNextCheckpointIndex(index);
			return this.GetCheckpointIdFromIndex(nextI);
		}

		/// <summary>
		/// Get the previous checkpoint id of the given checkpoint id.
		/// </summary>
		/// <param name="currentCheckpointId">A checkpoint id.</param>
		/// <returns>The previous checkpoint id of id.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public CheckpointId GetPreviousCheckpointId(CheckpointId currentCheckpointId)
		{
			int index = this.GetCheckpointIndexFromId(currentCheckpointId);
			int nextI = this.GetPreviousCheckpointIndex(index);
			return this.GetCheckpointIdFromIndex(nextI);
		}

		/// <summary>
		/// Get the next checkpoint index from a checkpoint index.
		/// </summary>
		/// <param name="currentCheckpointIndex">A checkpoint index.</param>
		/// <returns>The next checkpoint index.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetNextCheckpointIndex(int currentCheckpointIndex)
		{
			// NULL propagates, so a missing checkpoint never turns into a real index.
			if (currentCheckpointIndex == CheckpointId.NULL_INDEX)
			{
				return CheckpointId.NULL_INDEX;
			}

			// If before start line, returns 0
			if (currentCheckpointIndex == CheckpointId.BEFORE_START_INDEX)
			{
				// Crossing the start line from the before-start state always leads to checkpoint
				// 0, whatever startCheckpointIndex holds.
				return 0;
			}

			// + length is to keep the result at least at 0 (value % length can keep the result negative for example if the current index is at 0 and we want to decrease by 1)
			return (currentCheckpointIndex + 1 + this.CheckpointsCount) % this.CheckpointsCount;
		}

		/// <summary>
		/// Get the previous checkpoint index from a checkpoint index.
		/// </summary>
		/// <param name="currentCheckpointIndex">A checkpoint index.</param>
		/// <returns>The previous checkpoint index.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public int GetPreviousCheckpointIndex(int currentCheckpointIndex)
		{
			if (currentCheckpointIndex == CheckpointId.NULL_INDEX)
			{
				return CheckpointId.NULL_INDEX;
			}

			// If before start line, stays before start line
			if (currentCheckpointIndex == CheckpointId.BEFORE_START_INDEX)
			{
				// Stepping back from before the start never re-enters the loop.
				return CheckpointId.BEFORE_START_INDEX;
			}

			// Adding the count keeps the operand non-negative. For example, with 5 checkpoints,
			// index 0 gives (0-1+5)%5 = 4.
			return (currentCheckpointIndex - 1 + this.CheckpointsCount) % this.CheckpointsCount;
		}

		/// <summary>
		/// Try to get the plane of a checkpoint.
		/// </summary>
		/// <param name="checkpointId">A checkpoint id.</param>
		/// <param name="checkpointPlane">The plane of the given checkpoint.</param>
		/// <returns>True if plane is set.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetCheckpointPlane(CheckpointId checkpointId, out Plane checkpointPlane)
		{
			return this.TryGetCheckpointPlane(this.GetCheckpointIndexFromId(checkpointId), out checkpointPlane);
		}

		/// <summary>
		/// Try to get the plane of a checkpoint from its index.
		/// </summary>
		/// <param name="checkpointIndex">A checkpoint index.</param>
		/// <param name="checkpointPlane">The plane of the given checkpoint.</param>
		/// <returns>True if plane is set.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetCheckpointPlane(int checkpointIndex, out Plane checkpointPlane)
		{
			// Bounds are checked against the planes array only, so the sentinel ids fail here and
			// return false with a default plane.
			if (checkpointIndex > -1 && checkpointIndex < this.checkpointsPlanes.Length)
			{
				checkpointPlane = this.checkpointsPlanes[checkpointIndex];
				return true;
			}

			checkpointPlane = default;
			return false;
		}

		/// <summary>
		/// Get the position of a checkpoint from its index
		/// </summary>
		internal float3 GetCheckpointPosition(int checkpointIndex)
		{
			return this.checkpointsPositions[checkpointIndex];
		}

		internal float GetCheckpointDistanceFromStart(int checkpointIndex)
		{
			return this.checkpointsDistanceToStartCheckpoint[checkpointIndex];
		}

		/// <summary>
		/// Try to get the registration data of a checkpoint.
		/// </summary>
		/// <param name="checkpointId">A checkpoint id.</param>
		/// <param name="racingLineRegistrationData">The registration data of the given checkpoint.</param>
		/// <returns>True if registration data is set.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetCheckpointRegistrationData(CheckpointId checkpointId, out RacingLineRegistrationData racingLineRegistrationData)
		{
			return this.TryGetCheckpointRegistrationData(this.GetCheckpointIndexFromId(checkpointId), out racingLineRegistrationData);
		}

		/// <summary>
		/// Try to get the registration data of a checkpoint from its index.
		/// </summary>
		/// <param name="checkpointIndex">A checkpoint index.</param>
		/// <param name="racingLineRegistrationData">The registration data of the given checkpoint.</param>
		/// <returns>True if registration data is set.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool TryGetCheckpointRegistrationData(int checkpointIndex, out RacingLineRegistrationData racingLineRegistrationData)
		{
			// Checked against the registration array, which can differ in length from the planes
			// array.
			if (checkpointIndex > -1 && checkpointIndex < this.checkpointsRacingLineRegistrationData.Length)
			{
				racingLineRegistrationData = this.checkpointsRacingLineRegistrationData[checkpointIndex];
				return true;
			}

			racingLineRegistrationData = RacingLineRegistrationData.NULL;
			return false;
		}
		#endregion

		#region Checkpoint tests
		/// <summary>
		/// Check if a checkpoint is the start checkpoint
		/// </summary>
		/// <param name="crossedCheckpointId">A checkpoint id.</param>
		/// <returns>True if the checkpoint is the start checkpoint.</returns>
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsStartCheckpoint(CheckpointId crossedCheckpointId)
		{
			return this.IsStartCheckpointFromIndex(this.GetCheckpointIndexFromId(crossedCheckpointId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsStartCheckpointFromIndex(int checkpointIndex)
		{
			return this.startCheckpointIndex == checkpointIndex;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsEndCheckpoint(CheckpointId crossedCheckpointId)
		{
			return this.IsEndCheckpointFromIndex(this.GetCheckpointIndexFromId(crossedCheckpointId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsEndCheckpointFromIndex(int checkpointIndex)
		{
			return this.endCheckpointIndex == checkpointIndex;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsNextCheckpoint(CheckpointId checkpointId, CheckpointId potentialNextCheckpointId)
		{
			return this.IsNextCheckpointFromIndex(this.GetCheckpointIndexFromId(checkpointId), this.GetCheckpointIndexFromId(potentialNextCheckpointId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsNextCheckpointFromIndex(int checkpointIndex, int potentialNextCheckpointIndex)
		{
			// BEFORE_START counts as preceding checkpoint 0, because the next index from it is 0.
			return this.GetNextCheckpointIndex(checkpointIndex) == potentialNextCheckpointIndex;
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsPreviousCheckpoint(CheckpointId checkpointId, CheckpointId potentialPreviousCheckpointId)
		{
			return this.IsPreviousCheckpointFromIndex(this.GetCheckpointIndexFromId(checkpointId), this.GetCheckpointIndexFromId(potentialPreviousCheckpointId));
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public bool IsPreviousCheckpointFromIndex(int checkpointIndex, int potentialPreviousCheckpointIndex)
		{
			return this.GetPreviousCheckpointIndex(checkpointIndex) == potentialPreviousCheckpointIndex;
		}
		#endregion

		#region Special checkpoints
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRegistrationData GetStartCheckpointRegistrationData()
		{
			// No guard here, unlike the end checkpoint, so startCheckpointIndex must be a valid
			// index.
			return this.checkpointsRacingLineRegistrationData[this.startCheckpointIndex];
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public RacingLineRegistrationData GetEndCheckpointRegistrationData()
		{
			// A negative endCheckpointIndex means there is no end checkpoint, and
			// RacingLineRegistrationData.NULL is returned.
			if (this.endCheckpointIndex > -1)
			{
				return this.checkpointsRacingLineRegistrationData[this.endCheckpointIndex];
			}

			return RacingLineRegistrationData.NULL;
		}
		#endregion
	}
}
