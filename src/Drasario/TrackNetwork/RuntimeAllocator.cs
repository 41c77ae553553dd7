/*
 * Supplies meshes to block mesh merging through the IMeshAllocator interface, using one of two
 * strategies. PoolMeshAllocator forwards every call to its MeshPool base and reports that uploaded
 * mesh data stays readable. BufferedMeshAllocator pre-creates a fixed array of meshes, hands them
 * out in order, refills the array when it runs out, and destroys returned meshes instead of
 * reusing them. StreamingBlockMergeMeshesOperations takes its readability flag from whichever
 * allocator it is given. It then draws meshes from that allocator, renderer objects from a
 * GameObjectPool and combine bookkeeping from per-frame pools.
 */
using Drasario.Common;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace Drasario.TrackNetwork
{
    public class PoolMeshAllocator : MeshPool, IMeshAllocator
    {
        public PoolMeshAllocator(int initialBufferSize) : base(initialBufferSize)
        {
            Store(initialBufferSize);
        }

        bool IMeshAllocator.UploadMeshDataNoLongerReadable
        {
            get
            {
                return false;
            }
        }

        void IMeshAllocator.Destroy()
        {
            Clear();
        }

        Mesh IMeshAllocator.New()
        {
            return New();
        }

        void IMeshAllocator.Store(Mesh mesh)
        {
            Store(mesh);
        }
    }


    public class BufferedMeshAllocator : IMeshAllocator
    {
        private Mesh[] _buffer;
        private int _allocatedCount;

        public BufferedMeshAllocator(int initialBufferSize)
        {
            _buffer = new Mesh[initialBufferSize];

            CreateMeshesBuffer();
        }

        Mesh IMeshAllocator.New()
        {
            // When every slot has been handed out, the whole array is refilled with fresh meshes
            // and counting restarts. With a size of 4, the fifth call refills and returns slot 0,
            // leaving the count at 1. Meshes handed out earlier are no longer tracked here, so the
            // caller owns them.
            if (_allocatedCount >= _buffer.Length)
            {
                CreateMeshesBuffer();
                _allocatedCount = 0;
            }

            return _buffer[_allocatedCount++];
        }

        void IMeshAllocator.Store(Mesh mesh)
        {
            // Returned meshes are cleared and destroyed rather than put back in the buffer, so a
            // stored mesh must not be used again.
            mesh.Clear(true);
            UnityEngine.Object.Destroy(mesh);
        }
        bool IMeshAllocator.UploadMeshDataNoLongerReadable
        {
            get
            {
                return true;
            }
        }

        void IMeshAllocator.Destroy()
        {
            // Only the array reference is dropped, so New must not be called after Destroy.
            _buffer = null;
        }

        private void CreateMeshesBuffer()
        {
            for (int i = 0; i < _buffer.Length; i++)
            {
                _buffer[i] = new Mesh();
            }
        }
    }

    public class StreamingBlockMergeMeshesOperations : BlockMergeMeshesOperations
    {
        private GameObjectPool _rendererPool;
        private IMeshAllocator _meshAllocator;
        
        public StreamingBlockMergeMeshesOperations(GameObjectPool rendererPool, IMeshAllocator meshAllocator)
        {
            // The flag is copied once, so a buffered allocator makes merged meshes upload as
            // non-readable and a pool allocator keeps them readable.
            UploadMeshDataNoLongerReadable = meshAllocator.UploadMeshDataNoLongerReadable;
            UsePool = true;
            _rendererPool = rendererPool;
            _meshAllocator = meshAllocator;
        }

        protected override MeshCombineData CreateNewCombineData()
        {
            return FrameObjectPool<MeshCombineData, Track>.New(true);
        }

        protected override CombineGroup CreateNewCombineGroup()
        {
            return FrameObjectPool<CombineGroup, Track>.New(true);
        }

        protected override GameObject CreateNewGameObject(Material material)
        {          
            // The pooled renderer is marked static and deactivated before the post-merge event
            // fires, so listeners always receive an inactive object.
            GameObject gameObject = _rendererPool.New();
            gameObject.isStatic = true;
            gameObject.SetActive(false);

            _postMergeEvent?.Invoke(gameObject, material);

            return gameObject;
        }

        protected internal override Mesh CreateNewMesh()
        {
            return _meshAllocator.New();
        }
    }
}
