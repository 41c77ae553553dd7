// Stand-in for Unity Entities (BlobAssetStore): not the package; blob asset references kept by hash and
// blob type, so the same blob is not built twice.
using System;
using System.Collections.Generic;

namespace Unity.Entities
{
    public struct BlobAssetStore : IDisposable
    {
        sealed class Data
        {
            public readonly Dictionary<(Hash128, Type), object> Blobs = new Dictionary<(Hash128, Type), object>();
            public readonly List<Action> Disposers = new List<Action>();
        }

        Data _d;

        /// <summary>
        /// The capacity argument is ignored in this stub; the dictionary grows as entries are
        /// added.
        /// </summary>
        public BlobAssetStore(int capacity) { _d = new Data(); }

        public bool IsCreated => _d != null;

        public bool TryGet<T>(Hash128 hash, out BlobAssetReference<T> blobAssetReference) where T : unmanaged
        {
            if (_d != null && _d.Blobs.TryGetValue((hash, typeof(T)), out var o))
            {
                blobAssetReference = (BlobAssetReference<T>)o;
                return true;
            }
            blobAssetReference = default;
            return false;
        }

        public bool TryAdd<T>(Hash128 hash, ref BlobAssetReference<T> blobAssetReference) where T : unmanaged
        {
            if (_d == null) throw new InvalidOperationException("BlobAssetStore is not created");
            if (_d.Blobs.TryGetValue((hash, typeof(T)), out var existing))
            {
                if (((BlobAssetReference<T>)existing) != blobAssetReference) blobAssetReference.Dispose();
                blobAssetReference = (BlobAssetReference<T>)existing;
                return false;
            }
            _d.Blobs.Add((hash, typeof(T)), blobAssetReference);
            var copy = blobAssetReference;
            _d.Disposers.Add(() => copy.Dispose());
            return true;
        }

        public bool TryAdd<T>(ref BlobAssetReference<T> blobAssetReference) where T : unmanaged
        {
            var h = blobAssetReference.GetHash64();
            return TryAdd(new Hash128((uint)h, (uint)(h >> 32), 0, 0), ref blobAssetReference);
        }

        public bool Contains<T>(Hash128 hash) where T : unmanaged => _d != null && _d.Blobs.ContainsKey((hash, typeof(T)));

        public void ResetCache(bool disposeAllBlobAssetReference)
        {
            if (_d == null) return;
            if (disposeAllBlobAssetReference) foreach (var d in _d.Disposers) d();
            _d.Blobs.Clear();
            _d.Disposers.Clear();
        }

        public void Dispose()
        {
            ResetCache(true);
            _d = null;
        }
    }
}
