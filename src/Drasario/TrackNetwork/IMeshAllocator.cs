using UnityEngine;

namespace Drasario.TrackNetwork
{
    /// <summary>
    /// Provides and recycles the meshes used by the track.
    /// </summary>
    public interface IMeshAllocator
    {
        /// <summary>
        /// Meshes from New are handed back through Store for reuse, and Destroy releases the
        /// allocator itself.
        /// </summary>
        Mesh New();
        void Store(Mesh mesh);
        bool UploadMeshDataNoLongerReadable { get; }
        void Destroy();
    }
}
