/*
 * Streams terrain textures out of the big file and hands them to the GPU. LoadCookedData borrows a
 * staging Texture2D from a subclass-supplied pool. It fills the texture's raw bytes through
 * LoadRawData, using an async read command or a synchronous reader fallback, and yields until
 * loading completes. LoadAndApplyCookedData then applies that texture and inserts it into a
 * subclass-chosen TerrainTextureArray, keeping the slot in _indexInTextureArray. UnLoadCookedData
 * cancels pending reads and frees that slot. TerrainUploadTexturesPool keeps 256 reusable staging
 * entries and tracks free slots by index.
 */
using Drasario.Graphics;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using System;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Terrain
{
    public abstract class TerrainTextureBigFileData : TextureBigFileData
    {
        protected abstract float GetTextureTexelStride();

        public int IndexInTextureArray => _indexInTextureArray;
        /// <summary>
        /// -1 means the texture is not in any texture array; IsLoadedToGPU and UnLoadCookedData
        /// both depend on this sentinel, so every removal must reset it.
        /// </summary>
        protected int _indexInTextureArray = -1;
        public TerrainTextureBigFileData(IBigFileTreeNode owner) : base(owner)
        {
        }

        /// <summary>
        /// Cancels any pending read and frees the texture-array slot before the base class Unload
        /// runs.
        /// </summary>
        public override void Unload()
        {
            UnLoadCookedData();
            base.Unload();
        }
        public async Task<TerrainUploadTexturesPool.IntermeditateLoadTextureEntry> LoadCookedData(System.Threading.CancellationToken loadCancellationToken,
                                                                                                    int borderSizeToCrop = 0)
        {
            // The staging texture is square and smaller by the border on both sides; for example a
            // side of 256 with borderSizeToCrop 2 gives 256 - 2*2 = 252.
            int textureSideSize = GetTextureSideSize() - 2 * borderSizeToCrop;
            TerrainUploadTexturesPool.IntermeditateLoadTextureEntry uploadTexture = new TerrainUploadTexturesPool.IntermeditateLoadTextureEntry();
            // Yields until a staging texture is free. The base TryAcquireTextureForLoad always
            // returns false, so a subclass must override it for this loop to end.
            while (!TryAcquireTextureForLoad(textureSideSize, textureSideSize, false, ref uploadTexture))
            {
                await Task.Yield();
            }

            // GetRawTextureData returns a view on the texture's own CPU memory, so the read below
            // writes straight into the staging texture.
            var rawData = uploadTexture.Texture.GetRawTextureData<byte>();
            // Passing false keeps LoadRawData from blocking; completion is instead polled with
            // yields below, and EndLoading runs only after IsLoadingComplete reports true.
            LoadRawData(ref rawData, borderSizeToCrop, loadCancellationToken, false);
            while (!IsLoadingComplete())
            {
                await Task.Yield();
            }
            EndLoading();

            // Cancellation is checked only after the read has finished writing into the texture,
            // so the texture can go back to the pool. The caller then gets an entry whose Texture
            // is null.
            if(loadCancellationToken.IsCancellationRequested)
            {
                uploadTexture.Release();
                return new TerrainUploadTexturesPool.IntermeditateLoadTextureEntry();
            }
            return uploadTexture;
        }

        /// <summary>
        /// Loads with no border crop, then applies the result only if a texture came back, so a
        /// cancelled load leaves _indexInTextureArray unchanged.
        /// </summary>
        public async Task LoadAndApplyCookedData(System.Threading.CancellationToken loadCancellationToken)
        {
            var taskLoadCookedData = LoadCookedData(loadCancellationToken, 0);
            await taskLoadCookedData;
            if (taskLoadCookedData.Result.Texture != null)
            {
                ApplyToGPUCookedData(taskLoadCookedData.Result.Texture);
            }
            // The staging texture is returned to the pool after the apply. For the empty entry
            // from a cancelled load, Release does nothing because its texture is null.
            taskLoadCookedData.Result.Release();
        }

        /// <summary>
        /// The fixed statement pins the _readCmdBuffer field so its address can be passed to the
        /// static AsyncReadCommandBuffer helpers. A read still in flight is cancelled before the
        /// buffer is cleared and disposed.
        /// </summary>
        public virtual unsafe void UnLoadCookedData()
        {
            fixed(AsyncReadCommandBuffer* p_ReadCmdBuffer = &_readCmdBuffer)
            {
                if(AsyncReadCommandBuffer.IsValid(p_ReadCmdBuffer))
                {
                    if(!AsyncReadCommandBuffer.IsComplete(p_ReadCmdBuffer))
                    {
                        AsyncReadCommandBuffer.Cancel(p_ReadCmdBuffer);
                    }
                    AsyncReadCommandBuffer.Clear(p_ReadCmdBuffer);
                    AsyncReadCommandBuffer.Dispose(p_ReadCmdBuffer);
                }
            }

            // Assumes the owner's owner is a TerrainBigFile; any other type throws
            // InvalidCastException. With no TerrainLoader the slot index is left as it is.
            TerrainLoader terrainLoader = ((TerrainBigFile)_owner.Owner).TerrainLoader;
            if (terrainLoader != null)
            {
                if (_indexInTextureArray != -1)
                {
                    GetTextureArray(terrainLoader).RemoveTexture(_indexInTextureArray);
                    _indexInTextureArray = -1;
                }
            }
        }

        public bool IsLoadedToGPU()
        {
            return _indexInTextureArray != -1;
        }

        /// <summary>
        /// Texture2D.Apply uploads the freshly read CPU pixels to the GPU before the texture is
        /// inserted into the array. No slot is recorded when the TerrainLoader is null.
        /// </summary>
        protected virtual void ApplyToGPUCookedData(Texture2D temporaryTextureForLoad)
        {
            temporaryTextureForLoad.Apply();
            TerrainLoader terrainLoader = ((TerrainBigFile)_owner.Owner).TerrainLoader;
            if (terrainLoader != null)
            {
                _indexInTextureArray = GetTextureArray(terrainLoader).InsertTexture(temporaryTextureForLoad, 0);
            }
        }

        /// <summary>
        /// Subclasses pick the texture array. With this base version, both ApplyToGPUCookedData and
        /// UnLoadCookedData would call into null whenever a loader exists.
        /// </summary>
        protected virtual TerrainTextureArray GetTextureArray(TerrainLoader terrainLoader)
        {
            return null;
        }

        protected virtual bool TryAcquireTextureForLoad(int width, int height, bool forceLinear, ref TerrainUploadTexturesPool.IntermeditateLoadTextureEntry texture)
        {
            texture = new TerrainUploadTexturesPool.IntermeditateLoadTextureEntry();
            return false;
        }

        /// <summary>
        /// Hook for the synchronous path: it reads any per-resource header from the reader, leaving
        /// the stream at the pixel bytes that LoadRawData reads next.
        /// </summary>
        protected virtual void LoadSpecificData(System.IO.BinaryReader binaryReader)
        {
        }
        /// <summary>
        /// Hook for the async path: it can move dataOffset and change dataSize through the refs,
        /// and it can queue its own reads on readCmdBuffer before the pixel read is added.
        /// </summary>
        protected virtual void LoadSpecificData(ref AsyncReadCommandBuffer readCmdBuffer, ref long wholeDataOffset, ref long wholeDataSizeInBytes)
        {
        }
        protected virtual int GetTextureSideSize()
        {
            return ((TerrainBigFile)_owner.Owner).TextureSideSize;
        }
        
        /// <summary>
        /// Fills rawData either by an async read command, used only when a file handle exists and
        /// nothing is cropped, or by a synchronous BinaryReader read. With waitLoadComplete true
        /// the async path busy-waits on the calling thread.
        /// </summary>
        protected virtual unsafe void LoadRawData(ref Unity.Collections.NativeArray<byte> rawData, 
                                                 int borderSizeToCrop, 
                                                 System.Threading.CancellationToken loadCancellationToken,
                                                 bool waitLoadComplete)
        {
            FileHandle fileHandle = GetFileHandle();
            
            // Simple case Full Load : Not need to crop
            if (fileHandle != null && borderSizeToCrop == 0)
            {
                // A closed handle is reopened for scheduling, and a failed open falls through to
                // the synchronous read below.
                if (fileHandle.asyncHandle.IsClosed())
                {
                    fileHandle.asyncHandle = AsyncFileHandle.ScheduleOpenFile(fileHandle.filePath,
                                                                              DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
                }
                // We have to test again because if the file has already be opened we won't see it
                if (!fileHandle.asyncHandle.HasFailed())
                {
                    // Assumes monolithic storage access, where the data sits at one offset in the
                    // file; any other access type throws here.
                    long dataOffset = ((BigFileMonolithicAccess)_bigFileDataStorageAccess).OffsetInFile;
                    long dataSize = _bigFileDataStorageAccess.GetDataSize();
                    // A raw pointer into the staging texture's memory. The texture must stay alive
                    // and out of the pool until the read completes, which is why LoadCookedData
                    // waits before releasing it.
                    byte* p_RawDataDest = (byte*)rawData.GetUnsafePtr<byte>();
                    
                    _readCmdBuffer = AsyncReadCommandBuffer.Create(2);
                    
                    LoadSpecificData(ref _readCmdBuffer, ref dataOffset, ref dataSize);
                    AsyncReadCommandBuffer.AddCommand(ref _readCmdBuffer,
                                                      p_RawDataDest,
                                                      dataOffset,
                                                      dataSize);
                    
                    AsyncReadCommandBuffer.Submit(ref _readCmdBuffer,
                                                  ref fileHandle.asyncHandle,
                                                  false);
                    
                    if (waitLoadComplete)
                    {
                        while(!IsLoadingComplete())
                        {
                        }
                        EndLoading();
                    }
                    return;
                }
            }
        
            // Something went wrong with the async business... Lets do it old school
            // Also Use in BigFile when the Texture has been built to Crop
            _readCmdBuffer = new AsyncReadCommandBuffer();
            // The synchronous path reads rawData.Length bytes from wherever LoadSpecificData
            // leaves the stream. Cancellation is checked once, before any reading.
            var reader = BigFileStartReadAccess();
            if (reader != null)
            {
                var startOffset = reader.BaseStream.Position;
                if (loadCancellationToken.IsCancellationRequested)
                {
                    BigFileStopReadAccess();
                    return;
                }
                LoadSpecificData(reader);
                var dataSize = BigFileGetDataSize();

                var offset = reader.BaseStream.Position;
                reader.Read(rawData.AsSpan<byte>());
                BigFileStopReadAccess();
            }
        }
        
        /// <summary>
        /// Subclasses report their block-compression format; the default is no compression.
        /// </summary>
        protected virtual BCnCompresser.CompressionFormat GetTextureCompressionFormat()
        {
            return BCnCompresser.CompressionFormat.None;
        }
    }



    /// <summary>
    /// A fixed set of staging Texture2D entries, with slot indices listed in _freeList while the
    /// slot is available. A slot leaves the list on TryAcquire and comes back on Release.
    /// </summary>
    public class TerrainUploadTexturesPool
    {
        /// <summary>
        /// Once all 256 slots are taken, TryAcquire returns false and callers such as
        /// LoadCookedData keep yielding until something is released.
        /// </summary>
        public const int MAX_TEXTURES_IN_POOL = 256;
        /// <summary>
        /// Entries are copied by value, so Release finds the slot by the texture's instance ID
        /// rather than by reference. An entry with a null texture cannot be released.
        /// </summary>
        public struct IntermeditateLoadTextureEntry
        {
            Texture2D _texture;
            TerrainUploadTexturesPool _pool;

            public Texture2D Texture { 
                get => _texture;
                set => _texture = value;
            }
            public void Init(TerrainUploadTexturesPool pool)
            {
                _texture = null;
                _pool = pool;
            }
            public void Release()
            {
                if(_texture != null)
                {
                    _pool.Release(this);
                }
            }
        }

        private IntermeditateLoadTextureEntry[] _entries = null;
        private UnsafeList<int> _freeList;

        public TerrainUploadTexturesPool()
        {
            _entries = new IntermeditateLoadTextureEntry[MAX_TEXTURES_IN_POOL];
            for(int i = 0; i < MAX_TEXTURES_IN_POOL; i++)
            {
                _entries[i].Init(this);
            }
            _freeList = new UnsafeList<int>(MAX_TEXTURES_IN_POOL, Unity.Collections.Allocator.Persistent);
            for (int i = 0; i < MAX_TEXTURES_IN_POOL; i++)
            {
                _freeList.Add(in i);
            }
        }
        public void Dispose()
        {
            for (int i = 0; i < _entries.Length; i++)
            {
                if (_entries[i].Texture != null)
                {
                    GameObject.DestroyImmediate(_entries[i].Texture);
                    _entries[i].Texture = null;
                }
            }
        }

        /// <summary>
        /// Scans the free list in order and returns the first slot that either has no texture yet,
        /// which gets a new one, or already holds one of the same width, height and format. For
        /// example, with free list [3,7,9] and slot 7 matching, slot 7 is returned and
        /// RemoveAtSwapBack leaves [3,9].
        /// </summary>
        public bool TryAcquire(int width, int height, GraphicsFormat format, ref IntermeditateLoadTextureEntry outEntry)
        {
            if (_freeList.Length > 0)
            {
                for (int i = 0; i < _freeList.Length; i++)
                {
                    ref IntermeditateLoadTextureEntry entry = ref _entries[_freeList[i]];
                    // Texture need to be created :
                    if (entry.Texture == null)
                    {
                        // Immediate Create else Access to GPUResources not supported
                        entry.Texture = new Texture2D(width, height, format, TextureCreationFlags.None);
                        // New textures have no mip chain because no creation flags are set.
                        entry.Texture.name = "TerrainUploadTextures";

                        outEntry = entry;
                        _freeList.RemoveAtSwapBack(i);
                        return true;
                    }

                    // Free texture with the right size and format
                    if (entry.Texture.width == width && entry.Texture.height == height && entry.Texture.graphicsFormat == format)
                    {
                        outEntry = entry;
                        _freeList.RemoveAtSwapBack(i);
                        return true;
                    }
                }

                // No Free Texture good for the Job : Picks One and Resize it
                int freeListIndex = _freeList[_freeList.Length - 1];
                ref IntermeditateLoadTextureEntry entryTest = ref _entries[freeListIndex];
                // Reaching here means every free slot held a non-null texture of the wrong shape,
                // so the last one is destroyed and rebuilt at the requested size.
                GameObject.DestroyImmediate(entryTest.Texture);

                // Immediate Create else Access to GPUResources not supported
                entryTest.Texture = new Texture2D(width, height, format, TextureCreationFlags.None);
                entryTest.Texture.name = "TerrainUploadTextures";

                outEntry = entryTest;
                _freeList.RemoveAt(_freeList.Length - 1);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Appends the index of the slot holding the same texture; an unknown texture is ignored.
        /// Releasing the same entry twice lists its slot twice.
        /// </summary>
        public void Release(in IntermeditateLoadTextureEntry entry)
        {
            for (int i = 0; i < _entries.Length; i++)
            {
                if (_entries[i].Texture != null)
                {
                    if (_entries[i].Texture.GetInstanceID() == entry.Texture.GetInstanceID())
                    {
                        _freeList.Add(in i);
                        return;
                    }
                }
            }
        }
    }
}
