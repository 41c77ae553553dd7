using Unity.Entities;
using Unity.Mathematics;
using Unity.Physics;

namespace Drasario.Ai.DOTS
{
	/// <summary>
	/// Component holding the behaviour id of a driver.
	/// </summary>
	public struct AiBehaviourIdContainer : IComponentData, System.IEquatable<AiBehaviourIdContainer>
	{
		public AiBehaviourId id;

		public bool Equals(AiBehaviourIdContainer other)
		{
			// Equality only compares id.value, while the hash uses id.GetHashCode.
			return id.value == other.id.value;
		}

		public override int GetHashCode()
		{
			// The constant offset only seeds the hash; equal ids still produce equal hashes as
			// long as AiBehaviourId hashes consistently.
			return -1584136870 + id.GetHashCode();
		}
	}

	/// <summary>
	/// Component holding the bounding box of a driver.
	/// </summary>
	public struct AiBound : IComponentData
	{
		public Aabb value;

		/// <summary>
		/// NULL is a zero-sized box at the origin.
		/// </summary>
		public static readonly AiBound NULL = new AiBound()
		{
			value = new Aabb() { Min = float3.zero, Max = float3.zero }
		};
	}

	// --------------------------------- Driver Aggregated Influence ---------------------------------

	// -- Buffers of opponents influence & repulsion (aggregated).

	/// <summary>
	/// Element containing data about an opponent repulsion.
	/// </summary>
	[InternalBufferCapacity(20)]
	public struct OpponentRepulsionData : IBufferElementData
	{
		public AiBehaviourId behaviourId;
		/// <summary>
		/// Indices are bytes, matching the byte-sized heatmap indices used elsewhere.
		/// </summary>
		public HeatmapIndexRange repulsionIndexRange;
		public float ttcRepulsionInfluence;
		public float sideRepulsionInfluence;
		public float distanceRepulsionInfluence;
		public bool isOpponentOnSide;

		/// <summary>
		/// NULL marks an empty entry: no behaviour, zero influences, and a range covering only
		/// index 0.
		/// </summary>
		public static readonly OpponentRepulsionData NULL = new OpponentRepulsionData()
		{
			behaviourId = AiBehaviourId.NULL,
			repulsionIndexRange = HeatmapIndexRange.NULL,
			ttcRepulsionInfluence = 0.0f,
			sideRepulsionInfluence = 0.0f,
			distanceRepulsionInfluence = 0.0f,
			isOpponentOnSide = false
		};
	}

	/// <summary>
	/// Container for the min & max range of indices to fill in the heat map.
	/// The most left rearward point index & the most right forward point index from the opponent bounding box in the driver "track space".
	/// </summary>
	public struct HeatmapIndexRange
	{
		public byte startIndex;
		public byte endIndex;

		/// <summary>
		/// Length of the range [startIndex - endIndex]
		/// </summary>
		public int Length => endIndex - startIndex + 1;

		/// <summary>
		/// Access this as a Int2 value. (startIndex, endIndex)
		/// </summary>
		public int2 Range => new int2(startIndex, endIndex);

		// --- Utilities functions

		/// <summary>
		/// Is index in our range of indices where the opponent lies.
		/// </summary>
		/// <param name="index">The index to check if it is in range.</param>
		/// <returns></returns>
		public bool IsInRange(int index)
		{
			// Both ends are inclusive.
			return index >= startIndex && index <= endIndex;
		}

		/// <summary>
		/// NULL is not empty: it has Length 1 and reports index 0 as in range.
		/// </summary>
		public static readonly HeatmapIndexRange NULL = new HeatmapIndexRange()
		{
			startIndex = 0, endIndex = 0
		};
	}
}
