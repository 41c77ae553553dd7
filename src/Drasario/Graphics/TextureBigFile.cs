/*
 * Resolves a streamed texture in a big file to a file handle, a byte offset and its stored size
 * and format. Initialize builds a fresh table of contents and root, fills it from the shattered or
 * monolithic root directory, then maps each texture's source hash to its index. GetFileHandle runs
 * Initialize first if the table or root is missing. In shattered mode it caches one handle per
 * texture entry with offset 0; in monolithic mode it shares one handle for the whole file and
 * takes the offset from the entry. Finalize drops the hash map and schedules a close of the shared
 * handle.
 */
using System.Collections.Generic;
using Drasario.Streaming.BigFile;
using Drasario.Common;
using System;
using UnityEngine;
using Drasario.Streaming;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Class holding all streamed texture data.
    /// </summary>
    [Serializable]
    [CreateAssetMenu(fileName = "TextureBigFile", menuName = "Drasario/Graphics/Streaming/Texture Big File", order = 0)]
    [UseLegacyInspector]
    public class TextureBigFile : BigFile
    {
        /// <inheritdoc cref="BigFile.Initialize(StreamingPreferencesSettings.BigFileType)"/>
        public static void Initialize(ref TextureBigFile bigFile, StreamingPreferencesSettings.BigFileType mode)
        {
            // CreateTOCAndRoot replaces any earlier table, so a repeated Initialize starts from a
            // new empty root before deserializing.
            bigFile.TOC = bigFile.CreateTOCAndRoot();
            switch (mode)
            {
                case StreamingPreferencesSettings.BigFileType.Shattered:
                    bigFile.DeserializeTOC(bigFile.BigFileShatteredRootDir, bigFile.TOC);
                    break;
                case StreamingPreferencesSettings.BigFileType.Monolithic:
                    bigFile.DeserializeTOC(bigFile.BigFileMonolithicRootDir, bigFile.TOC);
                    break;
                default:
                    break;
            }
            TextureBigFileRoot Root = bigFile.TOC.Root as TextureBigFileRoot;
            // Capacity comes from the root's textureCount. If two entries share a SrcHash, the
            // later index overwrites the earlier one, so the map keeps the last index for that
            // hash.
            bigFile.textureHashesToIndices = new Dictionary<Hash128, uint>(Root.textureCount);
            for (uint i = 0; i < Root.textureCount; ++i)
            {
                bigFile.textureHashesToIndices[Root.texturesData[i].SrcHash] = i;
            }
        }

        /// <summary>
        /// Keeps the path next to a newly constructed async handle. Nothing here opens the file;
        /// the path stays available for whoever opens it later.
        /// </summary>
        public class FileHandle
        {
            public string path;
            public AsyncFileHandle asyncHandle;

            public FileHandle(string path)
            {
                this.path = path;
                asyncHandle = new AsyncFileHandle();
            }
        }
        /// <summary>
        /// Shared handle used only in monolithic mode. It is created on the first monolithic
        /// GetFileHandle call and its close is scheduled by Finalize. Shattered mode caches handles
        /// on each texture entry instead.
        /// </summary>
        private FileHandle _fileHandle = null;

        /// <inheritdoc cref="BigFile.Finalize()"/>
        public static void Finalize(ref TextureBigFile bigFile)
        {
            bigFile.textureHashesToIndices = null;
            // A close is scheduled only when the handle exists, has not failed and is not already
            // closed, so a second Finalize call does not schedule another close.
            if (bigFile._fileHandle != null && !bigFile._fileHandle.asyncHandle.HasFailed() && !bigFile._fileHandle.asyncHandle.IsClosed())
            {
                bigFile._fileHandle.asyncHandle.ScheduleCloseFile();
            }
        }

        ///<inheritdoc/>
        public override BigFileTOC CreateTOCAndRoot()
        {
            base.CreateTOCAndRoot();
            return new BigFileTOC(this) { Root = new TextureBigFileRoot(this) };
        }

        /// <summary>
        /// Hashtable from textures (Hash128) to their indices (uint) in the Texture BigFile (via Root.texturesData[])
        /// </summary>
        [NonSerialized]
        public Dictionary<Hash128, uint> textureHashesToIndices;

        /// <summary>
        /// Get the File Handle to the streamed file.
        /// </summary>
        public static FileHandle GetFileHandle(ref TextureBigFile bigFile, StreamingPreferencesSettings.BigFileType mode, uint index, out long fileOffset)
        {
            // Lazy setup lets callers ask for handles without calling Initialize first.
            if (bigFile.TOC == null || bigFile.TOC.Root == null)
            {
                Initialize(ref bigFile, mode);
            }

            TextureBigFileRoot Root = (TextureBigFileRoot)bigFile.TOC.Root;
            // A missing texture array or an out-of-range index gives null with offset 0, the same
            // result as an unknown mode.
            if (Root.texturesData == null || index >= Root.texturesData.Length)
            {
                fileOffset = 0;
                return null;
            }
            ref TextureBigFileData data = ref Root.texturesData[index];
            FileHandle fileHandle = null;
            fileOffset = 0;
            switch (mode)
            {
                case StreamingPreferencesSettings.BigFileType.Shattered:
                    // The handle is built once per texture and stored on its entry, so later calls
                    // for the same index reuse it.
                    if (data.fileHandle == null)
                    {
                        string file = bigFile.BigFileShatteredRootDir + TextureBigFileData.GetShatteredFilePath(in data);
                        data.fileHandle = new FileHandle(file);
                    }
                    fileOffset = 0;
                    fileHandle = data.fileHandle;
                    break;
                case StreamingPreferencesSettings.BigFileType.Monolithic:
                    if (bigFile._fileHandle == null)
                    {
                        // The path is built from the monolithic root directory, a "/", the big
                        // file's Name and the ".bgf" extension.
                        string file = bigFile.BigFileMonolithicRootDir + "/" + bigFile.Name + ".bgf";
                        bigFile._fileHandle = new FileHandle(file);
                    }
                    // In monolithic mode every texture shares the one file, so the offset tells
                    // where this texture's bytes begin inside it.
                    fileOffset = TextureBigFileData.GetMonolithicFileOffset(in data);
                    fileHandle = bigFile._fileHandle;
                    break;
                default:
                    break;
            }
            return fileHandle;
        }
        /// <summary>
        /// Get the File Handle to the streamed file.
        /// </summary>
        public static FileHandle GetFileHandle(ref TextureBigFile bigFile, StreamingPreferencesSettings.BigFileType mode, uint index, out int width, out int height, out int mipmapCount, out GraphicsFormat format, out long fileOffset)
        {
            FileHandle handle = GetFileHandle(ref bigFile, mode, index, out fileOffset);
            if (handle == null)
            {
                // On failure the outputs are zero with a fallback format, so callers must test the
                // null return rather than the outputs.
                width = 0;
                height = 0;
                mipmapCount = 0;
                format = GraphicsFormat.B8G8R8A8_UNorm;
                return null;
            }
            // A non-null handle means the first overload passed its range check and the table is
            // loaded, so this index is safe to use here.
            ref TextureBigFileData data = ref ((TextureBigFileRoot)bigFile.TOC.Root).texturesData[index];
            width = data.description.width;
            height = data.description.height;
            mipmapCount = data.description.mipCount;
            format = data.description.graphicsFormat;
            return handle;
        }

        /// <summary>
        /// Unlike GetFileHandle, this expects the table to be loaded already and the index to be in
        /// range.
        /// </summary>
        public static uint GetMipChainSize(ref TextureBigFile bigFile, uint index)
        {
            ref TextureBigFileData data = ref ((TextureBigFileRoot)bigFile.TOC.Root).texturesData[(int)index];
            // Zero means the size has not been computed yet. It is worked out once from width,
            // height, format and mip count, then cached on the entry for later calls.
            if (data.mipChainSize == 0u)
            {
                data.mipChainSize = GraphicsFormatUtility.ComputeMipChainSize(data.description.width, data.description.height, data.description.graphicsFormat, data.description.mipCount);
            }
            return data.mipChainSize;
        }
    }
}
