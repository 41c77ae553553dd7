using UnityEngine;
using System.IO;
using Drasario.Common;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Drasario.Graphics.ClusterInstancing
{
    /// <summary>
    /// Gameobject big file containing the cluster data
    /// </summary>
    [CreateAssetMenu(fileName = "ClusterBigFile", menuName = "Drasario/Graphics/ClusterInstancing/Streaming/Cluster big file", order = 0)]
    [UseLegacyInspector]
    [System.Serializable]
    public class ClusterInstancingBigFile : Drasario.Streaming.BigFile.BigFile
    {
        /// <summary>
        /// Initialize TOC from the big file folder
        /// </summary>
        /// <param name="bigFile">Cluster big file</param>
        /// <param name="mode">Type of big file</param>
        public static void Initialize(ref ClusterInstancingBigFile bigFile, StreamingPreferencesSettings.BigFileType mode)
        {
            // Rebuilds the TOC and root; a mode other than the two cases leaves the TOC created
            // but not read from disk.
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

        public override BigFileTOC CreateTOCAndRoot()
        {
            base.CreateTOCAndRoot();

            return new BigFileTOC(this)
            {
                Root = new ClusterInstancingBigFileRoot(this)
            };
        }

        /// <summary>
        /// Immediately load the gameobject data on main thread
        /// </summary>
        /// <param name="bigFile">Cluster big file</param>
        /// <param name="mode">Type of big file</param>
        /// <param name="data">Output loaded data</param>
        /// <param name="desc">Output loaded data description</param>
        /// <returns>If load success</returns>
        public static unsafe bool AllocateLoadDataImmediate(ref ClusterInstancingBigFile bigFile, StreamingPreferencesSettings.BigFileType mode, out ClusterSerializedData data, out ClusterSerializedDataDescription desc)
        {
            bool success = false;
            data = new ClusterSerializedData();
            desc = new ClusterSerializedDataDescription();

            if (bigFile.TOC == null || bigFile.TOC.Root == null)
            {
                Initialize(ref bigFile, mode);
            }

            // The cast requires the root built by CreateTOCAndRoot in this class.
            ClusterInstancingBigFileRoot clusterInstancingBigFileRoot = (ClusterInstancingBigFileRoot)bigFile.TOC.Root;

            if (clusterInstancingBigFileRoot.data != null)
            {
                string totalPath = "";
                switch (mode)
                {
                    case StreamingPreferencesSettings.BigFileType.Shattered:
                        totalPath = bigFile.BigFileShatteredRootDir + ClusterInstancingBigFileData.GetShatteredFilePath(clusterInstancingBigFileRoot.data);
                        break;
                    case StreamingPreferencesSettings.BigFileType.Monolithic:
                        // Monolithic mode reads the single .bgf file named after the big file;
                        // shattered mode builds the path from the root data.
                        totalPath = bigFile.BigFileMonolithicRootDir + "/" + bigFile.Name + ".bgf";
                        break;
                }

                var fileHandle = AsyncFileHandle.ScheduleOpenFile(totalPath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
                // On failure to open, nothing is allocated and false is returned.
                if (!AsyncFileHandle.HasFailed(in fileHandle))
                {
                    // Allocated for the whole file at 16 byte alignment, freed only by FreeData;
                    // calling this again while _data is set frees the old block first.
                    FreeData(ref bigFile);
                    bigFile._data = UnsafeUtility.Malloc(clusterInstancingBigFileRoot.data.header.totalSize, 16, Allocator.Persistent);
                    var cmdBuffer = AsyncReadCommandBuffer.Create(1);
                    AsyncReadCommandBuffer.AddCommand(ref cmdBuffer, (byte*)bigFile._data, 0, (long)clusterInstancingBigFileRoot.data.header.totalSize);
                    // Submitted then waited on, so the read finishes on the calling thread before
                    // this method returns.
                    AsyncReadCommandBuffer.Submit(ref cmdBuffer, ref fileHandle, true);
                    AsyncReadCommandBuffer.WaitForCompletion(&cmdBuffer);

                    // If the read or parsing fails, _data is freed below; on success callers still
                    // need FreeData.
                    if (AsyncReadCommandBuffer.IsComplete(&cmdBuffer))
                    {
                        if (ClusterInstancingBigFileData.FromBytePtr(clusterInstancingBigFileRoot.data.desc, clusterInstancingBigFileRoot.data.header, (byte*)bigFile._data, ref data))
                        {
                            desc = clusterInstancingBigFileRoot.data.desc;
                            success = true;
                        }
                    }

                    // Clear and Dispose run on every path after submit, whether parsing succeeded
                    // or not.
                    AsyncReadCommandBuffer.Clear(&cmdBuffer);
                    AsyncReadCommandBuffer.Dispose(&cmdBuffer);

                    if (!success)
                    {
                        FreeData(ref bigFile);
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Try to get the big file in-memory data. Null if it was not loaded.
        /// </summary>
        /// <param name="bigFile">Cluster big file</param>
        /// <param name="data">Output loaded data</param>
        /// <param name="dataDesc">Output loaded data description</param>
        /// <returns>If data is loaded</returns>
        public static unsafe bool TryGetLoadedData(in ClusterInstancingBigFile bigFile, out ClusterSerializedData data, out ClusterSerializedDataDescription dataDesc)
        {
            bool success = false;
            data = new ClusterSerializedData();
            dataDesc = new ClusterSerializedDataDescription();

            // Only reads memory already loaded; it never loads from disk.
            if (bigFile != null && bigFile.TOC != null && bigFile.TOC.Root != null && bigFile._data != null)
            {
                ClusterInstancingBigFileRoot clusterInstancingBigFileRoot = (ClusterInstancingBigFileRoot)bigFile.TOC.Root;
                // The returned data points into _data, so it is invalid after FreeData.
                if(ClusterInstancingBigFileData.FromBytePtr(clusterInstancingBigFileRoot.data.desc, clusterInstancingBigFileRoot.data.header, (byte*)bigFile._data, ref data))
                {
                    dataDesc = clusterInstancingBigFileRoot.data.desc;
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Free the in-memory data, if it was loaded.
        /// </summary>
        /// <param name="bigFile">Cluster big file</param>
        public static unsafe void FreeData(ref ClusterInstancingBigFile bigFile)
        {
            if (bigFile != null && bigFile._data != null)
            {
                UnsafeUtility.Free(bigFile._data, Allocator.Persistent);
                bigFile._data = null;
            }
        }

        /// <summary>
        /// Owned by this asset, allocated with the persistent allocator.
        /// </summary>
        unsafe void* _data = null; // Hold the unmanaged memory
    }
}
