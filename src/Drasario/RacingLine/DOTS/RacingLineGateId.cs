using System;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// A gate id in a racing line.
	/// </summary>
	public struct RacingLineGateId
	{
		/// <summary>
		/// 65535 is reserved as NULL, leaving gate indices 0 to 65534.
		/// </summary>
		public static readonly RacingLineGateId NULL = new RacingLineGateId(65535);

		public ushort value;

		public RacingLineGateId(int integerValue)
		{
			// Throws OverflowException for negative values or values above 65535.
			this.value = Convert.ToUInt16(integerValue);
		}

		#region Operators ==
		/// <summary>
		/// Checks if two gates are the same.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if the two gates are the same.</returns>
		public static bool operator ==(RacingLineGateId id1, RacingLineGateId id2)
		{
			return id1.value == id2.value;
		}

		/// <summary>
		/// Checks if two gates are different.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if two gates not the same.</returns>
		public static bool operator !=(RacingLineGateId id1, RacingLineGateId id2)
		{
			return id1.value != id2.value;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is RacingLineGateId))
			{
				return false;
			}

			var id = (RacingLineGateId)obj;
			return value == id.value;
		}

		public override int GetHashCode()
		{
			return -1584136870 + value.GetHashCode();
		}
		#endregion

		#region Operators <, <=, >, >=
		/// <summary>
		/// Checks if a gate id is before another one on a given route, or the main route if not specified.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if id1 is before id2 on the route.</returns>
		public static bool operator <(RacingLineGateId id1, RacingLineGateId id2)
		{
			// Compares raw index values only; no route is consulted. Order on a route holds only
			// if gates are stored in route order. NULL (65535) compares greater than every gate.
			return id1.value < id2.value;
		}

		/// <summary>
		/// Checks if a gate id is before or the same than another one on a given route, or the main route if not specified.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if id1 is before id2 on the route.</returns>
		public static bool operator <=(RacingLineGateId id1, RacingLineGateId id2)
		{
			return id1.value <= id2.value;
		}

		/// <summary>
		/// Checks if a gate id is after another one on a given route, or the main route if not specified.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if id1 is after id2 on the route.</returns>
		public static bool operator >(RacingLineGateId id1, RacingLineGateId id2)
		{
			return id1.value > id2.value;
		}

		/// <summary>
		/// Checks if a gate id is after or the same than another one on a given route, or the main route if not specified.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if id1 is after id2 on the route.</returns>
		public static bool operator >=(RacingLineGateId id1, RacingLineGateId id2)
		{
			return id1.value >= id2.value;
		}
		#endregion
	}
}
