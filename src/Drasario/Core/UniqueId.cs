/*
 * Wraps an int as an identifier whose values come from the network retrieval calls, with 0
 * reserved as Invalid and Int32.MaxValue as NeedsRegistration. Equality, hashing, ordering and
 * ToString all work on the int, and the value is serialized through ISerializer.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using UnityEngine;

using Drasario.Serialization;
using Drasario.Common;

namespace Drasario.Core
{
	[Serializable]
	public struct UniqueId : IComparable<UniqueId>, IEquatable<UniqueId>, IEquatable<int>, ISerializable
	{
		public static readonly UniqueId Invalid = new UniqueId(0);
		public static readonly UniqueId NeedsRegistration = new UniqueId(Int32.MaxValue);

		[SerializeField, DtdSerializeField] private int _uniqueId;

		/// <summary>
		/// The constructor is private, so other code builds values through the explicit int cast,
		/// Parse or the request methods.
		/// </summary>
		private UniqueId(int uniqueId) { _uniqueId = uniqueId; }

		public static async Task<UniqueId> RequestUniqueId()
        {
			int retrievedId = await Network.RetrieveUniqueIDOperation.GetUniqueId();

			// Only a positive id is accepted. Zero or a negative value is logged and gives
			// NeedsRegistration, not Invalid.
			if(retrievedId > 0)
            {
				return new UniqueId(retrievedId);
			}
			else
            {
				Drasario.Common.Logger.LogError(nameof(UniqueId), "Retrieval of Id failed");
				return NeedsRegistration;
            }
		}



		public static async Task<UniqueId[]> RequestUniqueIds(byte wantedIdsCount)
		{
			int[] retrievedIds = await Network.RetrieveUniqueIDOperation.GetUniqueIds(wantedIdsCount);

			// A null result is logged and returned as null, so callers must check for it.
			if(retrievedIds == null)
			{
				Drasario.Common.Logger.LogError(nameof(UniqueId), "Retrieval of multiple ids failed");
				return null;
			}

			// Each value is wrapped as it comes, without the positive check that RequestUniqueId
			// applies.
			UniqueId[] convertedIds = Array.ConvertAll(retrievedIds, uniqueId => new UniqueId(uniqueId));

			return convertedIds;
		}

		public static UniqueId Parse(string s)
		{
			// Int32.Parse throws for null, non-numeric or out-of-range text.
			return new UniqueId(Int32.Parse(s));
		}



		public static bool operator ==(UniqueId a, UniqueId b) { return a.Equals(b); }
		public static bool operator !=(UniqueId a, UniqueId b) { return !a.Equals(b); }
		public static bool operator ==(UniqueId a, int b) { return a._uniqueId == b; }
		public static bool operator !=(UniqueId a, int b) { return a._uniqueId != b; }
		public static explicit operator UniqueId(int uniqueId) { return new UniqueId(uniqueId); }
		public static explicit operator int(UniqueId a) { return a._uniqueId; }

		public override int GetHashCode() { return _uniqueId; }

		public override bool Equals(object other)
		{
			// A boxed int is not equal here, while Equals(int) and == with an int compare the
			// number.
			if (other == null || other.GetType() != typeof(UniqueId)) { return false; }
			return Equals((UniqueId) other);
		}

		public override string ToString() { return _uniqueId.ToString(); }

		public int CompareTo(UniqueId other) { return _uniqueId.CompareTo(other._uniqueId); }
		public bool Equals(UniqueId other) { return _uniqueId.Equals(other._uniqueId); }
		public bool Equals(int other) { return _uniqueId.Equals(other); }

		/// <summary>
		/// This overload always writes under the key "uid"; the other lets the caller choose the
		/// key.
		/// </summary>
		public void Serialize(ISerializer serializer, byte parentDataVersion = 0) { serializer.Serialize(ref _uniqueId, "uid"); }

		public void Serialize(ISerializer serializer, string key) { serializer.Serialize(ref _uniqueId, key); }
	}



	/// <summary>
	/// Compares values with == and hashes them to the raw int, the same as UniqueId.GetHashCode.
	/// </summary>
	public struct UniqueIdComparer : IEqualityComparer<UniqueId>
	{
		public bool Equals(UniqueId x, UniqueId y) { return x == y; }
		public int GetHashCode(UniqueId x) { return (int) x; }
	}
}
