using System;
using System.Runtime.CompilerServices;

namespace Drasario.RacingLine.DOTS
{
	/// <summary>
	/// A link between two gates, identified only by an index. This is used to identify links independently from routes,
	/// because a single link can be used in multiple routes.
	/// </summary>
	public readonly struct RacingLineGateLinkId : IEquatable<RacingLineGateLinkId>
	{
		/// <summary>
		/// NULL is 65535 and FIRST is 0. The ushort constructor skips the Convert range check.
		/// </summary>
		public static readonly RacingLineGateLinkId NULL  = new RacingLineGateLinkId((ushort)65535);
		public static readonly RacingLineGateLinkId FIRST = new RacingLineGateLinkId((ushort)0);

		public readonly ushort value;

		public RacingLineGateLinkId(int integerValue)
		{
			// Throws OverflowException outside 0 to 65535.
			this.value = Convert.ToUInt16(integerValue);
		}

		// Intended for struct without allocation in NativeArray
		internal RacingLineGateLinkId(ushort shortValue)
		{
			this.value = shortValue;
		}

		#region Operators ==
		/// <summary>
		/// Checks if two link ids are the same.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if the two link ids are the same.</returns>
		public static bool operator ==(RacingLineGateLinkId id1, RacingLineGateLinkId id2)
		{
			return id1.value == id2.value;
		}

		/// <summary>
		/// Checks if two link ids are different.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if two link ids not the same.</returns>
		public static bool operator !=(RacingLineGateLinkId id1, RacingLineGateLinkId id2)
		{
			return id1.value != id2.value;
		}

		public bool Equals(RacingLineGateLinkId other)
		{
			// Same comparison as the == operator, without boxing.
			return other == this;
		}

		public override bool Equals(object obj)
		{
			if (!(obj is RacingLineGateLinkId))
			{
				return false;
			}

			var id = (RacingLineGateLinkId)obj;
			return this.value == id.value;
		}

		public override int GetHashCode()
		{
			return -1584136870 + this.value.GetHashCode();
		}
		#endregion

		#region Operators <, <=, >, >=
		/// <summary>
		/// Checks if a link id is before another one on a given route, or the main route if not specified.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if id1 is before id2 on the route.</returns>
		public static bool operator <(RacingLineGateLinkId id1, RacingLineGateLinkId id2)
		{
			// Compares raw indices. Route range checks rely on each route occupying a contiguous,
			// ascending range of link indices.
			return id1.value < id2.value;
		}

		/// <summary>
		/// Checks if a link id is before or the same than another one on a given route, or the main route if not specified.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if id1 is before id2 on the route.</returns>
		public static bool operator <=(RacingLineGateLinkId id1, RacingLineGateLinkId id2)
		{
			return id1.value <= id2.value;
		}

		/// <summary>
		/// Checks if a link id is after another one on a given route, or the main route if not specified.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if id1 is after id2 on the route.</returns>
		public static bool operator >(RacingLineGateLinkId id1, RacingLineGateLinkId id2)
		{
			return id1.value > id2.value;
		}

		/// <summary>
		/// Checks if a link id is after or the same than another one on a given route, or the main route if not specified.
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>True if id1 is after id2 on the route.</returns>
		public static bool operator >=(RacingLineGateLinkId id1, RacingLineGateLinkId id2)
		{
			return id1.value >= id2.value;
		}
		#endregion

		#region Tools
		/// <summary>
		/// Get the raw difference between two links (ignoring route direction)
		/// </summary>
		/// <param name="id1">First gate id.</param>
		/// <param name="id2">Second gate id.</param>
		/// <returns>Raw value difference</returns>
		public static int GetRawLinkOffset(RacingLineGateLinkId id1, RacingLineGateLinkId id2)
		{
			// Signed result with no wrapping. For example, link 3 minus link 10 gives -7.
			return id1.value - id2.value;
		}
		#endregion
	}

}
