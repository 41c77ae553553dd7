using System;
using System.Runtime.CompilerServices;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// A route id in a racing line.
	/// </summary>
	public struct RacingLineRouteId : IEquatable<RacingLineRouteId>
	{
		/// <summary>
		/// 255 is reserved, leaving route indices 0 to 254. The byte constructor skips the range
		/// check.
		/// </summary>
		public static readonly RacingLineRouteId NULL = new RacingLineRouteId((byte)255);

		public byte value;

		public RacingLineRouteId(int integerValue)
		{
			// Throws OverflowException outside 0 to 255.
			this.value = Convert.ToByte(integerValue);
		}

		internal RacingLineRouteId(byte byteValue)
		{
			this.value = byteValue;
		}

		#region Operators ==
		/// <summary>
		/// Checks if two routes are the same.
		/// </summary>
		/// <param name="id1">First route id.</param>
		/// <param name="id2">Second route id.</param>
		/// <returns>True if the two routes are the same.</returns>
		public static bool operator ==(RacingLineRouteId id1, RacingLineRouteId id2)
		{
			return id1.value == id2.value;
		}

		/// <summary>
		/// Checks if two routes are different.
		/// </summary>
		/// <param name="id1">First route id.</param>
		/// <param name="id2">Second route id.</param>
		/// <returns>True if two routes not the same.</returns>
		public static bool operator !=(RacingLineRouteId id1, RacingLineRouteId id2)
		{
			return id1.value != id2.value;
		}

		/// <summary>
		/// Get the string representation of the route id.
		/// </summary>
		public override string ToString()
		{
			return this.value.ToString();
		}

		/// <summary>
		/// Equals(object) is not overridden, so boxed comparisons use the default value-type
		/// equality.
		/// </summary>
		public override int GetHashCode()
		{
			return -1584136870 + this.value.GetHashCode();
		}

		public bool Equals(RacingLineRouteId other)
		{
			return this.value == other.value;
		}
		#endregion
	}
}
