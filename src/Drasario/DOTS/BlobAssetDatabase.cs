/*
 * Maps BlobifiableInfo keys to registered producers and builds blob assets from them on demand. A
 * lookup first checks a reference cache keyed by the info's hash code. On a miss it finds the
 * producer, builds the blob into persistent memory with a temporary BlobBuilder, and stores the
 * result in the cache. Registration and removal only change the producer map.
 */
using System;
using System.Collections.Generic;
using Unity.Entities;
using UnityEngine;
using static Drasario.DOTS.BlobifiableHelpers;

namespace Drasario.DOTS
{
    public class BlobAssetDatabase : IDisposable
    {
        /// <summary>
        /// Counts registered producers, not cached blobs, and reports 0 once Dispose has nulled the
        /// map.
        /// </summary>
        public int Size { get { if (_blobifiableMap == null) { return 0; }  return _blobifiableMap.Count; } }

        private Dictionary<BlobifiableInfo, IBlobifiable> _blobifiableMap;
        private BlobAssetReferenceCache _blobAssetReferenceCache;

        public BlobAssetDatabase()
        {
            // The comparer defers to BlobifiableInfo's own Equals and GetHashCode, so keys match
            // only when Id, SubId and blob type all agree.
            BloblifiableInfoEqualityComparer bloblifiableInfoEqualityComparer = new BloblifiableInfoEqualityComparer();
            _blobifiableMap = new Dictionary<BlobifiableInfo, IBlobifiable>(bloblifiableInfoEqualityComparer);
            _blobAssetReferenceCache = new BlobAssetReferenceCache(64);
        }

        /// <summary>
        /// Only Size and Clear check the fields for null, so lookups and registrations must not
        /// follow this call.
        /// </summary>
        public void Dispose()
        {
            if (_blobifiableMap != null)
            {
                _blobifiableMap.Clear();
                _blobifiableMap = null;
            }

            if (_blobAssetReferenceCache != null)
            {
                _blobAssetReferenceCache.Dispose();
                _blobAssetReferenceCache = null;
            }
        }

        /// <summary>
        /// Unlike Dispose, this keeps both stores allocated, so the database stays usable
        /// afterwards.
        /// </summary>
        public void Clear()
        {
            if (_blobifiableMap != null)
            {
                _blobifiableMap.Clear();
            }

            if (_blobAssetReferenceCache != null)
            {
                _blobAssetReferenceCache.ResetCache(true);
            }
        }

        public bool TryGetBlobAssetReference<t_BlobAssetType>(BlobifiableInfo blobifiableInfo, out BlobAssetReference<t_BlobAssetType> blobAssetReference, bool logSearchFail = true)
            where t_BlobAssetType : unmanaged
        {
            // The cache is keyed by this int rather than by the info itself, so the cache lookup
            // and the later TryAdd must use the same value.
            int hashIndex = blobifiableInfo.GetHashCode();
            if(_blobAssetReferenceCache.TryGet(hashIndex, out blobAssetReference))
            {
                return true;
            }

            if (TryGetBlobifiable(blobifiableInfo, out IBlobifiable blobifiable))
            {
                // The first interface that matches wins; this branch passes the info into
                // BuildBlob, while the IBlobifiableWithInfo branch below calls it without the
                // info.
                if(blobifiable is IBlobifiable<t_BlobAssetType> newBlobifiable)
                {
                    BlobBuilder blobBuilder = new BlobBuilder(Unity.Collections.Allocator.Temp);
                    newBlobifiable.BuildBlob(ref blobBuilder, blobifiableInfo);
                    // The blob is allocated in persistent memory from the builder's contents,
                    // which is why the temporary builder can be disposed right after.
                    blobAssetReference = blobBuilder.CreateBlobAssetReference<t_BlobAssetType>(Unity.Collections.Allocator.Persistent);
                    _blobAssetReferenceCache.TryAdd(hashIndex, blobAssetReference);
                    blobBuilder.Dispose();
                    return true;
                }

                if(blobifiable is IBlobifiableWithInfo<t_BlobAssetType> newBlobifiableWithInfo)
                {
                    BlobBuilder blobBuilder = new BlobBuilder(Unity.Collections.Allocator.Temp);
                    newBlobifiableWithInfo.BuildBlob(ref blobBuilder);
                    blobAssetReference = blobBuilder.CreateBlobAssetReference<t_BlobAssetType>(Unity.Collections.Allocator.Persistent);
                    _blobAssetReferenceCache.TryAdd(hashIndex, blobAssetReference);
                    blobBuilder.Dispose();
                    return true;
                }

                // Reached when the info is registered but its producer implements neither builder
                // interface for this blob type; this error is logged whatever logSearchFail says.
                Drasario.Common.IDrasarioLogger.LogError<Drasario.DOTS.DOTSRuntimeTags.BlobAssetsTag>($"Could not cast the IBlobifiable of type [{blobifiable.GetType()}]" +
                    $" into the type [{typeof(IBlobifiable<t_BlobAssetType>)}].");
            }
            else if (logSearchFail)
            {
                Drasario.Common.IDrasarioLogger.LogWarning<Drasario.DOTS.DOTSRuntimeTags.BlobAssetsTag>($"Could not find an IBlobifiable with info: {blobifiableInfo}. It is not present in the database.");
            }

            blobAssetReference = BlobAssetReference<t_BlobAssetType>.Null;
            return false;
        }

        /// <summary>
        /// Builds the key from the ids and the requested blob type, so the same ids with another
        /// type name a different entry. This overload always logs a failed search.
        /// </summary>
        public bool TryGetBlobAssetReference<t_BlobAssetType>(int blobifiableId, int blobifiableSubId, out BlobAssetReference<t_BlobAssetType> blobAssetReference)
            where t_BlobAssetType : unmanaged
        {
            BlobifiableInfo blobifiableInfo = BlobifiableInfo.CreateBlobifiableInfo<t_BlobAssetType>(blobifiableId, blobifiableSubId);
            return TryGetBlobAssetReference(blobifiableInfo, out blobAssetReference);
        }

        bool TryGetBlobifiable(BlobifiableInfo blobifiableInfo, out IBlobifiable blobifiable)
            => _blobifiableMap.TryGetValue(blobifiableInfo, out blobifiable);
        public bool TryRegisterBlobifiable(BlobifiableInfo blobifiableInfo, IBlobifiable blobifiable)
        {
            // A duplicate key is rejected with a warning and the existing producer is kept.
            if (!_blobifiableMap.ContainsKey(blobifiableInfo))
            {
                _blobifiableMap.Add(blobifiableInfo, blobifiable);
                return true;
            }

            Drasario.Common.IDrasarioLogger.LogWarning<Drasario.DOTS.DOTSRuntimeTags.BlobAssetsTag>($"Could not add the IBlobifiable with info: {blobifiableInfo}." +
                $" It has already been add to the dictionary.");
            return false;
        }

        /// <summary>
        /// The type argument only shapes the key; the producer is not checked against it here.
        /// </summary>
        public bool TryRegisterBlobifiable<t_BlobAssetType>(int blobifiableId, int blobifiableSubId, IBlobifiable blobifiable) 
            where t_BlobAssetType : unmanaged
        {
            BlobifiableInfo blobifiableInfo = BlobifiableInfo.CreateBlobifiableInfo<t_BlobAssetType>(blobifiableId, blobifiableSubId);
            return TryRegisterBlobifiable(blobifiableInfo, blobifiable);
        }

        /// <summary>
        /// This method never touches the reference cache, so removing a producer does not evict a
        /// blob already built for its info.
        /// </summary>
        public bool TryUnregisterBlobifiable(BlobifiableInfo blobifiableInfo)
        {
            if(_blobifiableMap.Remove(blobifiableInfo)) { return true; }

            Drasario.Common.IDrasarioLogger.LogWarning<Drasario.DOTS.DOTSRuntimeTags.BlobAssetsTag>($"Could not remove the IBlobifiable with info: {blobifiableInfo}." +
                $" It is not present in the dictionary.");
            return false;
        }
    }
}
