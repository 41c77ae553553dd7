/*
 * A big file asset whose procedural placement data is loaded in one blocking read into an
 * unmanaged buffer. Initialize builds the table of contents with a ProceduralPlacementBigFileRoot
 * and fills it from the shattered or monolithic directory. AllocateLoadDataImmediate initializes
 * on demand, opens the data file, reads header.totalSize bytes into a buffer owned by the asset
 * and parses it with ProceduralPlacementBigFileData.FromBytePtr. FreeData releases that buffer.
 */
using System;
using UnityEngine;
using Unity.Collections.LowLevel.Unsafe;
using Drasario.Common;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;

namespace Drasario.Graphics.ProceduralPlacement
{
    [CreateAssetMenu(fileName = "ProceduralPlacementBigFile", menuName = "Drasario/Graphics/ClusterInstancing/Streaming/Procedural Placement Big File", order = 0)]
    [Serializable]
    [UseLegacyInspector]
    public class ProceduralPlacementBigFile : Drasario.Streaming.BigFile.BigFile
    {
        /// <summary>
        /// Initialize the bigfile based on the storage mode.
        /// </summary>
        /// <param name="mode">Defines whether the bigfile is serialized as a single file (Monolithic) or as the original files (Shathered).</param>
        public static void Initialize(ref ProceduralPlacementBigFile bigFile, StreamingPreferencesSettings.BigFileType mode)
        {
            // Create the root tree node
            bigFile.TOC = bigFile.CreateTOCAndRoot();

            // Deserialize the table of content:
                    switch (mode)
            {
                // Any other mode leaves the new table of contents unfilled.
                case StreamingPreferencesSettings.BigFileType.Shattered:
                    bigFile.DeserializeTOC(bigFile.BigFileShatteredRootDir, bigFile.TOC);
                    break;
                case StreamingPreferencesSettings.BigFileType.Monolithic:
                    bigFile.DeserializeTOC(bigFile.BigFileMonolithicRootDir, bigFile.TOC);
                    break;
            }
        }
        /// <summary>
        /// Creates a Table of Content instance of the bigfile.
        /// </summary>
        public override BigFileTOC CreateTOCAndRoot()
        {
            // The base result is discarded; this override returns its own table of contents with a
            // procedural placement root, which AllocateLoadDataImmediate casts to.
            base.CreateTOCAndRoot();

            var toc = new BigFileTOC(this);

            toc.Root = new ProceduralPlacementBigFileRoot(this);
            return toc;
        }

        /// <summary>
        /// Unmanaged buffer from the last AllocateLoadDataImmediate call; FreeData frees it.
        /// </summary>
        private unsafe void* _data = null;

        /// <summary>
        /// Returns default data, with desc also default, when the root has no data or the file
        /// fails to open.
        /// </summary>
        public static unsafe ProceduralPlacementData AllocateLoadDataImmediate(ref ProceduralPlacementBigFile bigFile, StreamingPreferencesSettings.BigFileType mode, out ProceduralPlacementDataDescription desc)
        {
            ProceduralPlacementData      procData = default;

            desc = default;
            if (bigFile.TOC == null || bigFile.TOC.Root == null)
            {
                ProceduralPlacementBigFile.Initialize(ref bigFile, mode);
            }
            var root = (ProceduralPlacementBigFileRoot)bigFile.TOC.Root;
            if (root.data != null)
            {
                // Shattered data is in its own file under the shattered root, and monolithic data
                // is in the single .bgf named after the asset. Other modes leave the path empty.
                var filePath = "";
                switch (mode)
                {
                    case StreamingPreferencesSettings.BigFileType.Shattered:
                        filePath = bigFile.BigFileShatteredRootDir + ProceduralPlacementBigFileData.GetShatteredFilePath(root.data);
                        break;
                    case StreamingPreferencesSettings.BigFileType.Monolithic:
                        filePath = bigFile.BigFileMonolithicRootDir + "/" + bigFile.Name + ".bgf";
                        break;
                }
                
                var asyncReadHandle = AsyncFileHandle.ScheduleOpenFile(filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);

                if (!AsyncFileHandle.HasFailed(in asyncReadHandle))
                {
                    // Allocated with 4-byte alignment on the Persistent allocator, and it stays
                    // allocated after this method returns until FreeData.
                    bigFile._data = UnsafeUtility.Malloc(root.data.header.totalSize, 4, Unity.Collections.Allocator.Persistent);
                    var lifoAsyncReadCommandBuffer = AsyncReadCommandBuffer.Create(1);
                    // A single command reads totalSize bytes from file offset 0 into the buffer.
                    AsyncReadCommandBuffer.AddCommand(ref lifoAsyncReadCommandBuffer, (byte*)bigFile._data, 0, (uint)root.data.header.totalSize);
                    AsyncReadCommandBuffer.Submit(ref lifoAsyncReadCommandBuffer, ref asyncReadHandle, true);

                    // Blocks until the read finishes. The data is parsed only if the buffer
                    // reports completion; otherwise procData stays default while desc is still
                    // filled.
                    AsyncReadCommandBuffer.WaitForCompletion(&lifoAsyncReadCommandBuffer);
                    if (AsyncReadCommandBuffer.IsComplete(&lifoAsyncReadCommandBuffer))
                    {
                        ProceduralPlacementBigFileData.FromBytePtr(in root.data.desc, in root.data.header, (byte*)bigFile._data, ref procData);
                    }
                    AsyncReadCommandBuffer.Clear(&lifoAsyncReadCommandBuffer);
                    AsyncReadCommandBuffer.Dispose(&lifoAsyncReadCommandBuffer);

                    desc = root.data.desc;
                }
            }
            return procData;
        }
        public static unsafe void FreeData(ref ProceduralPlacementBigFile bigFile)
        {
            // A null asset or an already freed buffer is skipped, since the pointer is set to null
            // after freeing.
            if (bigFile != null && bigFile._data != null)
            {
                UnsafeUtility.Free(bigFile._data, Unity.Collections.Allocator.Persistent);
                bigFile._data = null;
            }
        }
    }
}
