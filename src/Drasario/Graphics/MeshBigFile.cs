/*
 * Describes a streamed archive of mesh data and resolves, for each mesh index, which file to read
 * and at what offset. Initialize builds an empty table of contents with a MeshBigFileRoot and
 * fills it from the shattered or the monolithic root directory. GetFileHandle runs Initialize on
 * first use, then looks up the mesh entry, copies its vertex and index layout and returns a cached
 * FileHandle. In shattered mode each mesh entry owns a handle to its own file, read from offset
 * zero. In monolithic mode all meshes share one handle held on the asset and read at the entry's
 * stored offset.
 */
namespace Drasario.Graphics
{
    using Drasario.Serialization;
    using Drasario.Streaming;
    using Drasario.Streaming.BigFile;
    using Unity.Mathematics;
    using UnityEngine;
    using System;
    using System.Runtime.InteropServices;
    using Drasario.Graphics.ClusterInstancing;
    using Drasario.Common;

    /// <summary>
    /// This header file stores all the meshes within a single binary
    /// </summary>
    [Serializable, UseLegacyInspector]
    [CreateAssetMenu(fileName = "MeshBigFile", menuName = "Drasario/Graphics/ClusterInstancing/Streaming/Mesh big file", order = 0)]
    public class MeshBigFile : BigFile
    {
        public enum Type
        {
            Mesh,
            Cluster
        }

        public struct ProcessedMeshDescription
        {
            public int index;
            public Hash128 hash;
            public GCHandle path;
            public AssetGUID guid;
            public GCHandle name;
            public long localID;
        }

        public struct Description
        {
            public Type type;
            public ClusterBuilderDescription builder;
            public ClusterVertexPackDescription vertexPack;
        }

        public struct MeshHashKey
        {
            public Hash128 hash;
            public long localID;
        }

        /// <summary>
        /// TOC is replaced unconditionally before deserializing, so for a mode other than Shattered
        /// or Monolithic it is left as a fresh, empty table.
        /// </summary>
        public static void Initialize(ref MeshBigFile bigFile, StreamingPreferencesSettings.BigFileType mode)
        {
            bigFile.TOC = bigFile.CreateTOCAndRoot();
            switch (mode)
            {
                case StreamingPreferencesSettings.BigFileType.Shattered:
                    bigFile.DeserializeTOC(bigFile.BigFileShatteredRootDir, bigFile.TOC);
                    break;
                case StreamingPreferencesSettings.BigFileType.Monolithic:
                    bigFile.DeserializeTOC(bigFile.BigFileMonolithicRootDir, bigFile.TOC);
                    break;
            }
        }

        public class FileHandle
        {
            public string path;
            public AsyncFileHandle asyncHandle;
            public FileHandle(string path)
            {
                this.path = path;
                this.asyncHandle = new AsyncFileHandle();
            }
        }

        /// <summary>
        /// Shared by every mesh in monolithic mode; it is created on the first monolithic lookup
        /// and reused afterwards.
        /// </summary>
        private FileHandle fileHandle;


        public static FileHandle GetFileHandle(ref MeshBigFile bigFile,
            StreamingPreferencesSettings.BigFileType mode, uint index,
            out int      vertexCount, out int      vertexStride,
            out int      indexCount,  out int      indexStride,
            out long fileOffset)
        {
            // Loads the TOC on demand, so callers need not call Initialize first; the mode passed
            // on this first call picks the directory, and later calls reuse that TOC whatever mode
            // they pass.
            if (bigFile.TOC == null || bigFile.TOC.Root == null)
            {
                Initialize(ref bigFile, mode);
            }
            MeshBigFileRoot root = (MeshBigFileRoot)bigFile.TOC.Root;
            // A missing array or an out-of-range index zeroes every output and returns null, so
            // callers must check for null; with three meshes, index 3 takes this path.
            if (root.meshData == null || index >= root.meshData.Length)
            {
                vertexCount = 0;
                vertexStride = 0;
                indexCount = 0;
                indexStride = 0;
                fileOffset = 0;
                return null;
            }
            // The shattered handle is cached on the mesh entry itself, so repeated lookups of one
            // index return the same FileHandle and its AsyncFileHandle.
            ref MeshBigFileData meshData = ref root.meshData[index];
            {
                vertexCount = meshData.description.vertexCount;
                vertexStride = meshData.description.vertexStride;
                indexCount = meshData.description.indexCount;
                indexStride = meshData.description.indexStride;

                FileHandle fileHandle = null;
                fileOffset = 0;
                // For any other mode, the layout outputs are still filled, but fileOffset stays 0
                // and null is returned.
                switch (mode)
                {
                    case StreamingPreferencesSettings.BigFileType.Shattered:
                        if (meshData.fileHandle == null)
                        {
                            // The relative path is appended to the root directory with no
                            // separator added, so any separator must come from one of the two
                            // strings.
                            string filePath = bigFile.BigFileShatteredRootDir + MeshBigFileData.GetShatteredFilePath(in meshData);
                            meshData.fileHandle = new FileHandle(filePath);
                        }
                        fileOffset = 0;
                        fileHandle = meshData.fileHandle;
                        break;
                    case StreamingPreferencesSettings.BigFileType.Monolithic:
                        if (bigFile.fileHandle == null)
                        {
                            // The file name is the asset Name plus .bgf under the monolithic root;
                            // for example, the Name Meshes gives root + "/Meshes.bgf".
                            string filePath = bigFile.BigFileMonolithicRootDir + "/" + bigFile.Name + ".bgf";
                            bigFile.fileHandle = new FileHandle(filePath);
                        }
                        fileOffset = MeshBigFileData.GetMonolithicFileOffset(in meshData);
                        fileHandle = bigFile.fileHandle;
                        break;
                }

                return fileHandle;
            }
        }

        /// <summary>
        /// The base result is discarded, and the returned TOC is rooted at a MeshBigFileRoot so
        /// that deserializing it produces mesh entries.
        /// </summary>
        public override BigFileTOC CreateTOCAndRoot()
        {
            base.CreateTOCAndRoot();
            return new BigFileTOC(this)
            {
                Root = new MeshBigFileRoot(this)
            } ;
        }
    }
}
