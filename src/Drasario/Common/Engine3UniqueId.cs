/*
 * Wraps a single int as an identifier whose equality, hashing, ordering and string form all come
 * straight from that int. Two values are reserved: 0 for Invalid and Int32.MaxValue for
 * NeedsRegistration, which the single request returns when the proxy reply is unusable. New ids
 * are fetched asynchronously through IEngine3RequestUniqueIdProxy, either one at a time or as a
 * batch. The int is persisted both by Unity's field serialization and by the ISerializable
 * methods, which write it under a key.
 */
using System;
using Drasario.Serialization;
using UnityEngine;

using _engine3IntegerUid = System.Int32;

namespace Drasario.Common
{
    ///	<summary>
    /// 	UniqueId of Engine3 objects.<br/>
    /// 	Used primarily to identify objects in serialized assets.
    /// </summary>
    [DtdPreviousNameSpace("Drasario.Core")]
    [Serializable]
    public struct Engine3UniqueId
        : IComparable<Engine3UniqueId>, IEquatable<Engine3UniqueId>, IEquatable<_engine3IntegerUid>, ISerializable
    {
        /// <summary>
        /// Wraps 0; RequestUniqueId never hands this out, since only positive replies become ids.
        /// </summary>
        public static readonly Engine3UniqueId Invalid = new Engine3UniqueId(0);

        /// <summary>
        /// Wraps Int32.MaxValue; RequestUniqueId returns it when the proxy reply is zero or
        /// negative.
        /// </summary>
        public static readonly Engine3UniqueId NeedsRegistration = new Engine3UniqueId(Int32.MaxValue);

        #region Public method

        /// <summary>
        /// Task to request a unique Id for an object.
        /// </summary>
        public static async System.Threading.Tasks.Task<Engine3UniqueId> RequestUniqueId()
        {
            var resultId = await ProxyActivator.Create<IEngine3RequestUniqueIdProxy>(typeof(IEngine3RequestUniqueIdProxy)).Send();
            // Only positive replies count, so a reply of 0 or -3 falls through to the error log
            // and NeedsRegistration.
            if (resultId > 0)
                return new Common.Engine3UniqueId(resultId);

            IDrasarioLogger.LogError<CommonRuntimeTags>("Retrieval of Id failed");
            return Engine3UniqueId.NeedsRegistration;
        }

        /// <summary>
        /// Unlike RequestUniqueId, elements are wrapped without a sign check, the result length
        /// follows the reply rather than wantedIdsCount, and failure yields null instead of
        /// NeedsRegistration.
        /// </summary>
        public static async System.Threading.Tasks.Task<Engine3UniqueId[]> RequestUniqueIds(byte wantedIdsCount)
        {
            var resultIds = await ProxyActivator.Create<IEngine3RequestUniqueIdProxy>(typeof(IEngine3RequestUniqueIdProxy)).SendMultiple(wantedIdsCount);
            if (resultIds != null)
            {
                var resultIdsInEngine3UniqueId = new Engine3UniqueId[resultIds.Length];
                for (int i = 0; i < resultIds.Length; i++)
                    resultIdsInEngine3UniqueId[i] = new Engine3UniqueId(resultIds[i]);
                return resultIdsInEngine3UniqueId;
            }

            IDrasarioLogger.LogError<CommonRuntimeTags>("Retrieval of Ids failed");
            return null;
        }

        /// <summary>
        /// Parses an integer and makes it a Unique ID.
        /// </summary>
        public static Engine3UniqueId Parse(string s)
        {
            // int.Parse throws on null, non-numeric or out-of-range text, and no range check
            // follows, so "0" gives Invalid.
            return new Engine3UniqueId(int.Parse(s));
        }

        public static bool operator ==(Engine3UniqueId a, Engine3UniqueId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(Engine3UniqueId a, Engine3UniqueId b)
        {
            return !a.Equals(b);
        }

        /// <summary>
        /// Compares against a raw int, so id == 0 tests for Invalid without building another id.
        /// </summary>
        public static bool operator ==(Engine3UniqueId a, _engine3IntegerUid b)
        {
            return a._uniqueId == b;
        }

        public static bool operator !=(Engine3UniqueId a, _engine3IntegerUid b)
        {
            return a._uniqueId != b;
        }

        public static explicit operator Engine3UniqueId(_engine3IntegerUid uniqueId)
        {
            return new Engine3UniqueId(uniqueId);
        }

        public static explicit operator _engine3IntegerUid(Engine3UniqueId a)
        {
            return a._uniqueId;
        }

        /// <summary>
        /// Returning the int itself keeps hashing consistent with Equals, so equal ids always hash
        /// alike.
        /// </summary>
        public override int GetHashCode()
        {
            return this._uniqueId;
        }

        public override bool Equals(object other)
        {
            // Requires the exact boxed type, so a boxed int of the same value returns false here
            // even though Equals(int) would return true.
            if (other == null || other.GetType() != typeof(Engine3UniqueId))
                return false;

            Engine3UniqueId entity = (Engine3UniqueId)other;
            return Equals(entity);
        }

        #endregion

        #region Constructors

        [UnityEngine.SerializeField]
        [DtdSerializeField]
        private _engine3IntegerUid _uniqueId;

        /// <summary>
        /// Internal, so outside this assembly ids are made through the explicit cast, Parse or the
        /// request methods.
        /// </summary>
        internal Engine3UniqueId(Int32 uniqueId)
        {
            _uniqueId = uniqueId;
        }
        #endregion

        #region ToString

        public override string ToString()
        {
            return _uniqueId.ToString();
        }
        #endregion

        #region Comparison

        /// <summary>
        /// Ordering is that of the raw int: negatives first, then Invalid, with NeedsRegistration
        /// after every other value.
        /// </summary>
        public int CompareTo(Engine3UniqueId other)
        {
            return _uniqueId.CompareTo(other._uniqueId);
        }

        public bool Equals(Engine3UniqueId other)
        {
            return this._uniqueId.Equals(other._uniqueId);
        }

        public bool Equals(int other)
        {
            return this._uniqueId.Equals(other);
        }
        #endregion

        #region ISerializable
        /// <summary>
        /// parentDataVersion is ignored, and the value is always written under "uid".
        /// </summary>
        public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            serializer.Serialize(ref this._uniqueId, "uid");
        }

        public void Serialize(ISerializer serializer, string key)
        {
            serializer.Serialize(ref this._uniqueId, key);
        }
        #endregion
    }
}
