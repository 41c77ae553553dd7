using Drasario.Common;
using System;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// A zone id in a racing line.
	/// </summary>
	public struct RacingLineZoneId
	{
		/// <summary>
		/// 255 is reserved as NULL, leaving zone indices 0 to 254.
		/// </summary>
		public static readonly RacingLineZoneId NULL = new RacingLineZoneId(255);

		public byte value;

		public RacingLineZoneId(int integerValue)
		{
			this.value = Convert.ToByte(integerValue);
		}

		#region Operators ==
		/// <summary>
		/// Checks if two zones are the same.
		/// </summary>
		/// <param name="id1">First zone id.</param>
		/// <param name="id2">Second zone id.</param>
		/// <returns>True if both zone are the same.</returns>
		public static bool operator ==(RacingLineZoneId id1, RacingLineZoneId id2)
		{
			return id1.value == id2.value;
		}

		/// <summary>
		/// Checks if two zone are different.
		/// </summary>
		/// <param name="id1">First zone id.</param>
		/// <param name="id2">Second zone id.</param>
		/// <returns>True if two zone not the same.</returns>
		public static bool operator !=(RacingLineZoneId id1, RacingLineZoneId id2)
		{
			return id1.value != id2.value;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is RacingLineZoneId))
			{
				return false;
			}

			var that = (RacingLineZoneId)obj;
			return this.value == that.value;
		}

		public override int GetHashCode()
		{
			return -1584136870 + this.value.GetHashCode();
		}

		#endregion
	}

	/// <summary>
	/// Special zone component added on zone entities.
	/// </summary>
	public struct RacingLineZoneTag
	{
		public BitArray Tags;

		public RacingLineZoneTag(int integerValue)
		{
			// The int is passed to BitArray as its constructor argument.
			this.Tags = new BitArray(integerValue);
		}
	}
}
