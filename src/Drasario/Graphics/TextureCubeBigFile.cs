/*
 * Finds where each texture cube's data is stored so it can be streamed. It loads a table of
 * contents whose root lists the cubes, maps each cube's source hash to its index, and returns a
 * file handle and byte offset for a given index. In shattered mode each cube has its own file,
 * with a handle cached on its entry and reads starting at offset 0. In monolithic mode all cubes
 * share one handle on a single .bgf file named after the asset, and each cube is read from its own
 * offset. GetFileHandle loads the table on first use, and Finalize drops the hash map and
 * schedules the shared file to close.
 */
namespace Drasario.Graphics
{
    using System;
    using System.Collections.Generic;
    using Common;
    using Serialization;
    using Streaming;
    using Streaming.BigFile;
    using UnityEngine;

    /// <summary>
    /// This header file stores all the texture cubes within a single binary
    /// </summary>
    [Serializable, UseLegacyInspector]
    [CreateAssetMenu(fileName = "TextureCubeBigFile", menuName = "Drasario/Graphics/Streaming/Texture Cube Big File", order = 0)]
    public class TextureCubeBigFile : BigFile
    {
        /// <summary>
        /// Pairs a path with the async handle used to read it; one is created on the first request
        /// for a path and reused after that.
        /// </summary>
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
        /// The shared monolithic-mode handle, null until the first monolithic request.
        /// </summary>
        private FileHandle _fileHandle;

        /// <summary>
        /// Not serialized: Initialize rebuilds it and Finalize sets it to null.
        /// </summary>
        [NonSerialized]
        public Dictionary<Hash128, uint> textureHashesToIndices;

        public static void Initialize(ref TextureCubeBigFile bigFile, StreamingPreferencesSettings.BigFileType mode)
        {
            // Starts from a fresh table whose root is a TextureCubeBigFileRoot; a mode outside the
            // two cases deserializes nothing into it.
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

            // A duplicate source hash keeps the last index.
            bigFile.textureHashesToIndices = new Dictionary<Hash128, uint>();
            TextureCubeBigFileRoot root = bigFile.TOC.Root as TextureCubeBigFileRoot;
            // Bounded by the root's textureCount rather than by the array's length.
            for (uint i = 0; i < root.textureCount; i++)
            {
                // Example: if entries 2 and 5 share a source hash, the hash maps to 5.
                bigFile.textureHashesToIndices[root.texturesData[i].SrcHash] = i;
            }
        }

        /// <summary>
        /// Closes the shared monolithic file only if it is open and has not failed; per-texture
        /// shattered handles are left as they are.
        /// </summary>
        public static void Finalize(ref TextureCubeBigFile bigFile)
        {
            bigFile.textureHashesToIndices = null;
            // Each check is tested in order, so a handle that was never created, has failed or is
            // already closed is not scheduled for closing.
            if (bigFile._fileHandle != null
                && !AsyncFileHandle.HasFailed(in bigFile._fileHandle.asyncHandle)
                && !AsyncFileHandle.IsClosed(in bigFile._fileHandle.asyncHandle))
            {
                AsyncFileHandle.ScheduleCloseFile(ref bigFile._fileHandle.asyncHandle);
            }
        }


        public static FileHandle GetFileHandle(ref TextureCubeBigFile bigFile,
            StreamingPreferencesSettings.BigFileType mode, uint index, out long fileOffset)
        {
            {
                // Loads the table lazily on the first call. Finalize does not clear TOC, so calls
                // made after Finalize do not reload it or rebuild the hash map.
                if (bigFile.TOC == null || bigFile.TOC.Root == null)
                {
                    Initialize(ref bigFile, mode);
                }
                TextureCubeBigFileRoot root = (TextureCubeBigFileRoot)bigFile.TOC.Root;
                // A missing or out-of-range entry gives a null handle and offset 0.
                if (root.texturesData == null || index >= root.texturesData.Length)
                {
                    fileOffset = 0;
                    return null;
                }
                // Taken by ref so that the handle cached below is stored in the array entry and
                // found again on later calls.
                ref TextureCubeBigFileData textureCubeData = ref root.texturesData[index];
                {
                    FileHandle fileHandle = null;
                    fileOffset = 0;
                    switch (mode)
                    {
                        case StreamingPreferencesSettings.BigFileType.Shattered:
                            if (textureCubeData.fileHandle == null)
                            {
                                // The entry's relative path is appended to the shattered root
                                // directly, with no separator added, unlike the monolithic path
                                // below.
                                string filePath = bigFile.BigFileShatteredRootDir + TextureCubeBigFileData.GetShatteredFilePath(in textureCubeData);
                                textureCubeData.fileHandle = new FileHandle(filePath);
                            }
                            fileOffset = 0;
                            fileHandle = textureCubeData.fileHandle;
                            break;
                        case StreamingPreferencesSettings.BigFileType.Monolithic:
                            if (bigFile._fileHandle == null)
                            {
                                // Example: a root of "Data" and Name "Cubes" give
                                // "Data/Cubes.bgf".
                                string filePath = bigFile.BigFileMonolithicRootDir + "/" + bigFile.Name + ".bgf";
                                bigFile._fileHandle = new FileHandle(filePath);
                            }
                            // All cubes share the one handle, so each cube's position comes from
                            // the offset stored on its entry.
                            fileOffset = TextureCubeBigFileData.GetMonolithicFileOffset(in textureCubeData);
                            fileHandle = bigFile._fileHandle;
                            break;
                    }

                    // A mode matching neither case returns null with offset 0.
                    return fileHandle;
                }
            }
        }

        /// <summary>
        /// When the handle is null, the outputs are placeholders and the format is only a default
        /// value.
        /// </summary>
        public static FileHandle GetFileHandle(ref TextureCubeBigFile bigFile,
            StreamingPreferencesSettings.BigFileType mode, uint index,
            out int size, out int mipmapCount, out UnityEngine.Experimental.Rendering.GraphicsFormat format,
            out long fileOffset)
        {
            // May load the table first, through the overload above.
            FileHandle handle = GetFileHandle(ref bigFile, mode, index, out fileOffset);
            if (handle == null)
            {
                size = 0;
                mipmapCount = 0;
                format = UnityEngine.Experimental.Rendering.GraphicsFormat.B8G8R8A8_UNorm;
                return null;
            }
            // A non-null handle means the index passed the range check, so indexing the array
            // again here stays within bounds.
            ref TextureCubeBigFileData textureCubeData = ref ((TextureCubeBigFileRoot)bigFile.TOC.Root).texturesData[index];
            size = textureCubeData.description.size;
            mipmapCount = textureCubeData.description.mipCount;
            format = textureCubeData.description.graphicsFormat;
            return handle;
        }

        public override BigFileTOC CreateTOCAndRoot()
        {
            // The base result is discarded and replaced by a table whose root is the texture-cube
            // type that Initialize and GetFileHandle cast to.
            base.CreateTOCAndRoot();
            return new BigFileTOC(this)
            {
                Root = new TextureCubeBigFileRoot(this)
            };
        }
    }
}
