/*
 * Loads the cooked spawn seed block of one terrain quad tree node and converts every seed to world
 * space. When GetFileHandle returns a handle, the whole block is read with a single async read
 * command into a native byte buffer and parsed at once; otherwise it is read synchronously into
 * managed bytes. Both paths end by parsing through WorldSpawnSystemsSingleton.LoadCookOutputData,
 * and the shared tail then offsets every seed by the tile's world-space center. Unload cancels any
 * pending read and drops the parsed data.
 */
using Drasario.Common;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;

namespace Drasario.Terrain
{
    public class TerrainSpawnSeedsBigFileData : IBigFileData
    {
        /// <summary>
        /// Command capacity for the read buffer; LoadCookedData only ever adds one command.
        /// </summary>
        private const uint NB_INPUT_DATA_LAYERS = 2;

        private SpawnSeeds _spawnSeedsData;
        public SpawnSeeds SpawnSeedsData
        {
            get { return _spawnSeedsData; }
        }

        public TerrainSpawnSeedsBigFileData(IBigFileTreeNode owner) : base(owner)
        {
        }

        public override void Unload()
        {
            UnLoadCookedData();
            base.Unload();
        }

        /// <summary>
        /// The async path sets shareDataDirectlyWithASTC once it has parsed, so the tail skips a
        /// second parse; the sync path leaves bytes for the tail. After a cancel, a failed handle
        /// or a null reader, neither is set and the tail is skipped.
        /// </summary>
        public async Task LoadCookedData(CancellationToken loadCancellationToken)
        {
            byte[] bytes = null;
            bool shareDataDirectlyWithASTC = false;

            FileHandle fileHandle = GetFileHandle();
            if (fileHandle != null)
            {
                // A closed handle is reopened before HasFailed is checked, so a failed reopen
                // skips loading.
                if (fileHandle.asyncHandle.IsClosed())
                {
                    fileHandle.asyncHandle = AsyncFileHandle.ScheduleOpenFile(fileHandle.filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
                }

                if (!fileHandle.asyncHandle.HasFailed())
                {
                    long dataOffset = ((BigFileMonolithicAccess)_bigFileDataStorageAccess).OffsetInFile;
                    long dataSize = ((IBigFileDataStorageAccess)((BigFileMonolithicAccess)_bigFileDataStorageAccess)).GetDataSize();

                    // One buffer covers the whole data block; the (int) cast limits the block to
                    // int range.
                    NativeArray<byte> nativeArray = new NativeArray<byte>((int)dataSize, Allocator.Persistent);

                    _readCmdBuffer = AsyncReadCommandBuffer.Create(NB_INPUT_DATA_LAYERS);

                    unsafe { _readCmdBuffer.AddCommand(NativeArrayUnsafeUtility.GetUnsafePtr(nativeArray), dataOffset, dataSize); }

                    _readCmdBuffer.Submit(fileHandle.asyncHandle);

                    // Yields back to the scheduler until the submitted read reports completion.
                    while (!this.IsLoadingComplete())
                    {
                        await Task.Yield(); // returns a ConfiguredTaskAwaitable
                    }

                    // Cancellation is only checked after the read finishes, so the buffer still
                    // has to be disposed and EndLoading called here.
                    if (loadCancellationToken.IsCancellationRequested)
                    {
                        nativeArray.Dispose();
                        EndLoading();
                        return;
                    }

                    // read intermediate data
                    {
                        _spawnSeedsData = new SpawnSeeds();

                        // The finally block disposes the native buffer and calls EndLoading even
                        // if parsing throws; the flag is set only when parsing returned normally.
                        try
                        {
                            TrueSingleton<WorldSpawnSystemsSingleton>.Instance.LoadCookOutputData(ref _spawnSeedsData, nativeArray);
                            shareDataDirectlyWithASTC = true;
                        }
                        finally
                        {
                            nativeArray.Dispose();

                            EndLoading();
                        }
                    }
                }
            }
            else
            {
                BinaryReader binaryReader = BigFileStartReadAccess();
                if (binaryReader != null)
                {
                    if (loadCancellationToken.IsCancellationRequested)
                    {
                        BigFileStopReadAccess();
                        return;
                    }

                    // Reads the entire data block in one call.
                    bytes = binaryReader.ReadBytes((int)BigFileGetDataSize());
                }

                BigFileStopReadAccess();
            }

            if (bytes != null || shareDataDirectlyWithASTC)
            {
                TerrainBigFile terrainRootNode = (TerrainBigFile)_owner.Owner;

                // Only the synchronous path reaches this parse, from the managed byte array.
                if (!shareDataDirectlyWithASTC)
                {
                    _spawnSeedsData = new SpawnSeeds();
                    TrueSingleton<WorldSpawnSystemsSingleton>.Instance.LoadCookOutputData(ref _spawnSeedsData, bytes);
                }

                TerrainBigFileQuadTreeNode node = (TerrainBigFileQuadTreeNode)_owner;
                // Seeds are stored relative to this center, which is derived from the node's LOD
                // level and quad tree tile coordinates.
                float3 wsTileCenter = TerrainBigFileHelper.ComputeTileCenterWorldPosition(terrainRootNode, node.LODLevel, new Vector2Int((int)node.QuadTreeTileX, (int)node.QuadTreeTileY));
                
                IEnumerable<KeyValuePair<System.Type, List<ISpawnSeedBase>>> spawnSeeds = null;
                if (_spawnSeedsData != null && _spawnSeedsData.TryGetSpawnSeedsEnumerator(ref spawnSeeds))
                {
                    foreach (var s in spawnSeeds)
                    {
                        foreach (var spawnSeed in s.Value)
                        {
                            // Applied once per load to freshly parsed seeds, turning tile-local
                            // positions into world positions.
                            spawnSeed.OffsetPositionFromLocalToWorld(wsTileCenter);
                        }
                    }
                }
            }
        }

        public unsafe void UnLoadCookedData()
        {
            // Pinning the field makes the pointer calls act on the stored buffer rather than on a
            // copy.
            fixed (AsyncReadCommandBuffer* readCmdBuffer = &_readCmdBuffer)
            {
                if (readCmdBuffer->IsValid())
                {
                    // A read still in flight is cancelled before the buffer is cleared and
                    // disposed.
                    if (!readCmdBuffer->IsComplete())
                    {
                        readCmdBuffer->Cancel();
                    }

                    readCmdBuffer->Clear();
                    readCmdBuffer->Dispose();
                }
            }

            _spawnSeedsData = null;
        }

        protected override bool HasMultipleSourceFiles()
        {
            return true;
        }
    }
}
