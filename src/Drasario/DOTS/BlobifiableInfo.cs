/*
 * Defines the key for a blob producer: two ints plus the blob type, with value equality and a
 * matching hash so it can key the dictionary and the hash-keyed cache.
 */
using System;
using System.Collections.Generic;

namespace Drasario.DOTS
{
    public struct BlobifiableInfo : IEquatable<BlobifiableInfo>
    {
        public int Id;
        public int SubId;
        public Type BlobAssetType;

        /// <summary>
        /// Example: CreateBlobifiableInfo&lt;Foo&gt;(3) yields Id 3, SubId 0 and type Foo, which
        /// prints as "3-0 - Foo".
        /// </summary>
        public static BlobifiableInfo CreateBlobifiableInfo<t_BlobAssetType>(int id, int subId = 0)
        {
            BlobifiableInfo blobifiableInfo = new BlobifiableInfo()
            {
                Id = id,
                SubId = subId,
                BlobAssetType = typeof(t_BlobAssetType)
            };
            return blobifiableInfo;
        }

        /// <summary>
        /// BlobAssetType is dereferenced here and in ToString, so infos should come from
        /// CreateBlobifiableInfo; a default instance leaves the type null.
        /// </summary>
        public bool Equals(BlobifiableInfo other)
        {
            return Id.Equals(other.Id) && SubId.Equals(other.SubId) && BlobAssetType.Equals(other.BlobAssetType);
        }

        public override string ToString()
        {
            return $"{Id}-{SubId} - {BlobAssetType.Name}";
        }

        public override int GetHashCode()
        {
            const int hashFactor = -1521134295;
            // Unchecked lets the multiply-add wrap on overflow instead of throwing. The running
            // value is scaled before each field is added, so field order affects the result.
            unchecked
            {
                int hashValue = -210311458;
                hashValue = hashValue * hashFactor + Id.GetHashCode();
                hashValue = hashValue * hashFactor + SubId.GetHashCode();
                hashValue = hashValue * hashFactor + EqualityComparer<Type>.Default.GetHashCode(BlobAssetType);
                return hashValue;
            }
        }
    }

    public class BloblifiableInfoEqualityComparer : IEqualityComparer<BlobifiableInfo>
    {
        public bool Equals(BlobifiableInfo x, BlobifiableInfo y) => x.Equals(y);

        public int GetHashCode(BlobifiableInfo blobifiablInfo) => blobifiablInfo.GetHashCode();
    }
}
