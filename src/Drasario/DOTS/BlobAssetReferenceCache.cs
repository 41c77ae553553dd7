using System;
using Unity.Entities;

namespace Drasario.DOTS
{
    /// <summary>
    /// A cache used to avoid creating duplicate <see cref="BlobAssetReference{T}"/>
    /// </summary>
    public class BlobAssetReferenceCache : IDisposable
    {
        #region Fields
        /// <summary>
        /// Blobs are keyed by a Hash128 derived from an int id, so ids must be unique across all
        /// blob types stored here.
        /// </summary>
        private BlobAssetStore _blobAssetStore;
        #endregion // Fields

        #region Methods
        #region NativeCache
        /// <summary>
        /// Creates a cache where assets can be stored using <see cref="TryAdd{T}(int, BlobAssetReference{T})"/>
        /// </summary>
        /// <param name="capacity">The initial capacity of the underlying hash map</param>
        public BlobAssetReferenceCache(int capacity)
        {
            _blobAssetStore = new BlobAssetStore(capacity);
        }

        /// <summary>
        /// Cleanup used when creating a cache through <see cref="BlobAssetComputationContext{TBakingContext, TBlobAssetData}"/>
        /// </summary>
        public void Dispose()
        {
            // Guarded so that calling Dispose twice does not throw.
            if (_blobAssetStore.IsCreated)
            {
                _blobAssetStore.Dispose();
            }
        }

        /// <summary>
        /// Clear the BlobAssetReferenceCache
        /// </summary>
        public void ResetCache(bool disposeAllBlobAssetReference)
        {
            // With false, cached blobs stay alive and their owners must dispose them.
            _blobAssetStore.ResetCache(disposeAllBlobAssetReference);
        }

        /// <summary>
        /// Try to get a BlobAssetReferenceCache missing from cache
        /// </summary>
        /// <typeparam name="T">The type of the blob data</typeparam>
        /// <param name="assetID">The user defined ID of the asset. The ID should be unique for each <see cref="BlobAsset"/> used when calling TryAdd. For a conversion blob asset this is usually the source <see cref="Unity.Entities.UnityObjectRef"/> instance ID.</param>
        /// <param name="blobAssetReference">The reference to the created blob, or default if none existed</param>
        /// <returns>A flag indicating existence of a blob with <paramref name="assetID"/> in the cache</returns>
        public bool TryGet<T>(int assetID, out BlobAssetReference<T> blobAssetReference) where T : unmanaged
        {
            // The id is placed in only the first 32 bits of the hash, so distinct ints never
            // collide.
            var hash = IntToHash(assetID);
            return _blobAssetStore.TryGet(hash, out blobAssetReference);
        }

        /// <summary>
        /// Try to add a new BlobAssetReference to cache
        /// </summary>
        public bool TryAdd<T>(int assetID, BlobAssetReference<T> blobAssetReference) where T : unmanaged
        {
            var hash = IntToHash(assetID);
            // Returns false if the id is already present; the caller keeps ownership of the blob
            // it passed in.
            return _blobAssetStore.TryAdd(hash, ref blobAssetReference);
        }

        /// <summary>
        /// Check whether a BlobAssetReference of the required type and id exist in cache
        /// </summary>
        /// <returns>Whether the BlobAssetReference exist</returns>
        public bool Contains<T>(int assetID) where T : unmanaged
        {
            Unity.Entities.Hash128 hash = IntToHash(assetID);

            return _blobAssetStore.Contains<T>(hash);
        }

        /// <summary>
        /// Convert int to Hash128
        /// </summary>
        private static Unity.Entities.Hash128 IntToHash(int uniqueId)
        {
            // Negative ids keep their bit pattern through the uint cast, e.g. -1 becomes
            // 0xFFFFFFFF.
            return new Unity.Entities.Hash128((uint)uniqueId, 0, 0, 0);
        }

        /// <summary>
        /// Attempt to convert hash to int
        /// </summary>
        private static int HashToInt(Unity.Entities.Hash128 hash)
        {
            // Inverse of IntToHash; it is lossy for hashes not produced by that method.
            return (int)hash.Value.x;
        }
        #endregion // NativeCache
        #endregion // Methods
    }
}
