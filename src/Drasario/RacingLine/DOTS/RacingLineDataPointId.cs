using System;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// A data point id in a racing line.
	/// </summary>
	public struct RacingLineDataPointId : IEquatable<RacingLineDataPointId>
	{
		/// <summary>
		/// 255 is reserved, so valid data point indices are 0 to 254. Convert.ToByte throws outside
		/// 0 to 255.
		/// </summary>
		public static readonly RacingLineDataPointId NULL = new RacingLineDataPointId(255);

		public byte value;

		public RacingLineDataPointId(int integerValue)
		{
			this.value = Convert.ToByte(integerValue);
		}

		#region Operators ==
		/// <summary>
		/// Checks if two data points are the same.
		/// </summary>
		/// <param name="id1">First data point id.</param>
		/// <param name="id2">Second data point id.</param>
		/// <returns>True if the two data points are the same.</returns>
		public static bool operator ==(RacingLineDataPointId id1, RacingLineDataPointId id2)
		{
			return id1.value == id2.value;
		}

		/// <summary>
		/// Checks if two data points are different.
		/// </summary>
		/// <param name="id1">First data point id.</param>
		/// <param name="id2">Second data point id.</param>
		/// <returns>True if the two data points are different.</returns>
		public static bool operator !=(RacingLineDataPointId id1, RacingLineDataPointId id2)
		{
			return id1.value != id2.value;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is RacingLineDataPointId))
			{
				return false;
			}

			var id = (RacingLineDataPointId)obj;
			return this.value == id.value;
		}

		public override int GetHashCode()
		{
			return -1584136870 + this.value.GetHashCode();
		}

		public bool Equals(RacingLineDataPointId other)
		{
			return this.value == other.value;
		}
		#endregion
	}
}
