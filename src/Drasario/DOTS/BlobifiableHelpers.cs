/*
 * Static shortcuts that forward registration and removal of blob producers to a BlobAssetDatabase.
 * Each overload gets a BlobifiableInfo, either from explicit ids plus the blob type or from the
 * producer's own GetBlobifiableInfo. It passes that info to TryRegisterBlobifiable or
 * TryUnregisterBlobifiable, and the list overloads repeat this for each item.
 */
using System.Collections.Generic;
using Unity.Entities;

namespace Drasario.DOTS
{
    public static class BlobifiableHelpers
    {
        public static bool TryAdd(BlobifiableInfo blobifiableInfo, IBlobifiable blobifiable, BlobAssetDatabase blobAssetDatabase)
        {
            return blobAssetDatabase.TryRegisterBlobifiable(blobifiableInfo, blobifiable);
        }

        /// <summary>
        /// The producer's blob type and the key's blob type come from the same type argument, so
        /// the key always names the type that this producer builds.
        /// </summary>
        public static bool TryAdd<t_BlobAssetType>(int Id, int subId, IBlobifiable<t_BlobAssetType> blobifiable, BlobAssetDatabase blobAssetDatabase)
            where t_BlobAssetType : unmanaged
        {
            return TryAdd(BlobifiableInfo.CreateBlobifiableInfo<t_BlobAssetType>(Id, subId), blobifiable, blobAssetDatabase);
        }

        public static bool TryAdd<t_BlobAssetType>(IBlobifiableWithInfo<t_BlobAssetType> blobifiable, BlobAssetDatabase blobAssetDatabase)
            where t_BlobAssetType : unmanaged
        {
            return TryAdd(blobifiable.GetBlobifiableInfo(), blobifiable, blobAssetDatabase);
        }

        /// <summary>
        /// The non-short-circuiting &amp;= tries every item even after a failure. With three items
        /// where the second is a duplicate, all three are tried and false is returned. An empty
        /// list returns true.
        /// </summary>
        public static bool TryAdd<t_BlobifiableType, t_BlobAssetType>(IList<t_BlobifiableType> blobifiableList, BlobAssetDatabase blobAssetDatabase)
            where t_BlobifiableType : class, IBlobifiableWithInfo<t_BlobAssetType>
            where t_BlobAssetType : unmanaged
        {
            bool returnValue = true;
            int blobifiableCount = blobifiableList.Count;

            for (int i = 0; i < blobifiableCount; i++)
            {
                t_BlobifiableType blobifiable = blobifiableList[i];
                returnValue &= TryAdd(blobifiable, blobAssetDatabase);
            }

            return returnValue;
        }

        public static bool TryRemove(BlobifiableInfo blobifiableInfo, BlobAssetDatabase blobAssetDatabase)
        {
            return blobAssetDatabase.TryUnregisterBlobifiable(blobifiableInfo);
        }

        /// <summary>
        /// This overload has no unmanaged constraint because it only needs typeof for the key.
        /// </summary>
        public static bool TryRemove<t_BlobAssetType>(int id, int subId, BlobAssetDatabase blobAssetDatabase)
        {
            return TryRemove(BlobifiableInfo.CreateBlobifiableInfo<t_BlobAssetType>(id, subId), blobAssetDatabase);
        }

        /// <summary>
        /// Uses the same aggregation as the list TryAdd: each item is removed by its own info, a
        /// failure does not stop the loop, and each failure logs its own warning in the database.
        /// </summary>
        public static bool TryRemove<t_BlobifiableType, t_BlobAssetType>(IList<t_BlobifiableType> blobifiableList, BlobAssetDatabase blobAssetDatabase)
            where t_BlobifiableType : class, IBlobifiableWithInfo<t_BlobAssetType>
            where t_BlobAssetType : unmanaged
        {
            bool returnValue = true;
            int blobifiableCount = blobifiableList.Count;

            for (int i = 0; i < blobifiableCount; i++)
            {
                t_BlobifiableType blobifiable = blobifiableList[i];
                returnValue &= TryRemove(blobifiable, blobAssetDatabase);
            }

            return returnValue;
        }

        public static bool TryRemove<t_BlobAssetType>(IBlobifiableWithInfo<t_BlobAssetType> blobifiable, BlobAssetDatabase blobAssetDatabase)
            where t_BlobAssetType : unmanaged
        {
            return TryRemove(blobifiable.GetBlobifiableInfo(), blobAssetDatabase);
        }
    }
}
