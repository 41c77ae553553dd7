/*
 * Reads adaptive probe volume data stored in a big file, either as separate per-entry files
 * (shattered) or as one .bgf file with recorded offsets (monolithic). Each static loader builds
 * the table of contents through Initialize when it is missing, then casts its root to
 * AdaptiveProbeBigFileRoot. That root's Serialize fills the grid header, the irradiance and shadow
 * headers, the indirection entry and one data entry per region. GetDescription turns those headers
 * into a runtime Description. LoadIndirectionImmediate reads the indirection grid into a 3D
 * texture, and LoadDataImmediate reads raw region bytes into a caller array; both block until the
 * read finishes.
 */
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace Drasario.Graphics
{
    /// <summary>
    /// Instances are project assets created from the asset menu. The loaders below treat a null TOC
    /// or root as not yet loaded and rebuild it from disk.
    /// </summary>
    [System.Serializable,CreateAssetMenu(fileName = "AdaptiveProbeBigFile", menuName = "Drasario/Graphics/Streaming/Adaptive Probe Big File")]
    [UseLegacyInspector]
    public class AdaptiveProbeBigFile : BigFile
    {
        /// <summary>
        /// Builds a fresh TOC and root, then fills it from the root directory that matches the
        /// storage mode. Any mode other than Shattered or Monolithic leaves the new root
        /// undeserialized.
        /// </summary>
        public static void Initialize(ref AdaptiveProbeBigFile bigFile, StreamingPreferencesSettings.BigFileType mode)
        {
            // Replacing the TOC discards any previous root; the loaders call this only when the
            // TOC or root is missing.
            bigFile.TOC = bigFile.CreateTOCAndRoot();
            if (mode == StreamingPreferencesSettings.BigFileType.Shattered)
            {
                bigFile.DeserializeTOC(bigFile.BigFileShatteredRootDir, bigFile.TOC);
            }
            else if (mode == StreamingPreferencesSettings.BigFileType.Monolithic)
            {
                bigFile.DeserializeTOC(bigFile.BigFileMonolithicRootDir, bigFile.TOC);
            }
        }

        /// <summary>
        /// Pairs the table of contents with the probe-specific root, so deserialization fills the
        /// AdaptiveProbeBigFileRoot fields that the loaders cast to.
        /// </summary>
        public override BigFileTOC CreateTOCAndRoot()
        {
            var TOC = new BigFileTOC(this);
            TOC.Root = new AdaptiveProbeBigFileRoot(this);

            return TOC;
        }

        /// <summary>
        /// Converts the deserialized headers into a Description and the indirection grid size. When
        /// datas is null or empty, or the header region count is not positive, both outputs stay
        /// default: a zero matrix, zero resolution and region count, and an indirectionResolution
        /// of (0,0,0).
        /// </summary>
        public static Description GetDescription(ref AdaptiveProbeBigFile bigFile, StreamingPreferencesSettings.BigFileType mode, out uint3 indirectionResolution)
        {
            indirectionResolution = default;
            Description desc = default;

            // Lazy load: the first call reads the TOC for the given mode, and later calls reuse it
            // even if a different mode is passed, because mode is only used by Initialize.
            if (bigFile.TOC == null || bigFile.TOC.Root == null)
            {
                Initialize(ref bigFile, mode);
            }

            var bigFileProbeRoot = (AdaptiveProbeBigFileRoot)bigFile.TOC.Root;
            if (bigFileProbeRoot.datas != null && bigFileProbeRoot.datas.Length > 0 && bigFileProbeRoot.header.regionCount > 0)
            {
                // The header ints become unsigned counts. isPacked false always gives Raw;
                // otherwise dcScale.useHDRP above 0.5 selects PackedHDRP, and any other value
                // selects the other packed encoding. compressionFlags ORs the L0 and L1L2 bits, so
                // both true gives L0 | L1L2 and both false gives 0.
                desc = new Description()
                {
                    resolution = new Vector3Int(bigFileProbeRoot.header.resolutionX, bigFileProbeRoot.header.resolutionY, bigFileProbeRoot.header.resolutionZ),
                    regionSizeInBytes = (uint)bigFileProbeRoot.header.regionSizeInBytes,
                    regionCount = (uint)bigFileProbeRoot.header.regionCount,
                    transformation = Matrix4x4.identity,
                    irradianceDesc = new IrradianceDescription()
                    {
                        enabled = bigFileProbeRoot.irradianceHeader.enabled,
                        regionSizeInBytes = (uint)bigFileProbeRoot.irradianceHeader.regionSizeInBytes,
                        shStride = (uint)bigFileProbeRoot.irradianceHeader.shStride,
                        remapData = new IrradianceProbeRemap.SHRemapData()
                        {
                            type = bigFileProbeRoot.irradianceHeader.useDCScale ? IrradianceProbeRemap.RemapType.DCScale : IrradianceProbeRemap.RemapType.None,
                            dcScale = bigFileProbeRoot.irradianceHeader.dcScale
                        },
                        compressionFlags = (bigFileProbeRoot.irradianceHeader.compressedL0 ? IrradianceProbeEncoder.CompressionFlags.L0 : 0) | (bigFileProbeRoot.irradianceHeader.compressedL1L2 ? IrradianceProbeEncoder.CompressionFlags.L1L2 : 0),
                        useHalf = bigFileProbeRoot.irradianceHeader.useHalfFormat,
                        encodingType = bigFileProbeRoot.irradianceHeader.isPacked ? (bigFileProbeRoot.irradianceHeader.dcScale.useHDRP > 0.5f ? IrradianceProbeEncoder.EncodingType.PackedHDRP : IrradianceProbeEncoder.EncodingType.PackedActivision2020) : IrradianceProbeEncoder.EncodingType.Raw,
                        useTextures = bigFileProbeRoot.irradianceHeader.useTextures,
                    },
                    shadowDesc = new ShadowDescription()
                    {
                        enabled = bigFileProbeRoot.shadowHeader.enabled,
                        regionSizeInBytes = (uint)bigFileProbeRoot.shadowHeader.regionSizeInBytes,
                        shadowResolution = bigFileProbeRoot.shadowHeader.shadowResolution,
                        compression = bigFileProbeRoot.shadowHeader.compression,
                    }
                };

                // Columns 0 to 2 take the header axes, widened to Vector4 with w = 0, and column 3
                // takes the translation with w = 1. For example, axes (2,0,0), (0,2,0), (0,0,2)
                // and translation (10,0,0) map the point (1,1,1) to (12,2,2).
                desc.transformation.SetColumn(0, bigFileProbeRoot.header.xAxis);
                desc.transformation.SetColumn(1, bigFileProbeRoot.header.yAxis);
                desc.transformation.SetColumn(2, bigFileProbeRoot.header.zAxis);
                desc.transformation.SetColumn(3, new Vector4(bigFileProbeRoot.header.translation.x, bigFileProbeRoot.header.translation.y, bigFileProbeRoot.header.translation.z, 1f));

                indirectionResolution = new uint3(
                    (uint)bigFileProbeRoot.header.indirectionResolutionX, 
                    (uint)bigFileProbeRoot.header.indirectionResolutionY, 
                    (uint)bigFileProbeRoot.header.indirectionResolutionZ);
            }

            return desc;
        }

        /// <summary>
        /// Synchronously reads the indirection grid, one 16-bit unsigned value per cell, into a new
        /// R16_UInt 3D texture. The file bytes are copied unchanged, so they must already be in the
        /// texture's pixel order. Returns null when the root or indirection entry is missing, when
        /// any resolution axis is zero, or when opening the file fails.
        /// </summary>
        public static Texture3D LoadIndirectionImmediate(ref AdaptiveProbeBigFile bigFile, StreamingPreferencesSettings.BigFileType mode, uint3 resolution)
        {
            Texture3D texture = null;
            if (bigFile.TOC == null || bigFile.TOC.Root == null)
            {
                Initialize(ref bigFile, mode);
            }

            if (bigFile.TOC != null && bigFile.TOC.Root != null)
            {
                var bigFileProbeRoot = (AdaptiveProbeBigFileRoot)bigFile.TOC.Root;

                // Every axis must be positive; a zero axis would mean a zero-byte read and an
                // invalid texture size.
                if (bigFileProbeRoot.indirectionData != null && math.all(resolution > 0))
                {
                    string filePath = "";
                    long offset = 0;
                    // Shattered storage keeps the indirection entry in its own file, read from
                    // byte 0. Monolithic storage reads it from the shared Name.bgf at the entry's
                    // recorded offset.
                    if (mode == StreamingPreferencesSettings.BigFileType.Shattered)
                    {
                        filePath = bigFile.BigFileShatteredRootDir + AdaptiveProbeBigFileIndirectionData.GetShatteredFilePath(bigFileProbeRoot.indirectionData);
                    }
                    else if (mode == StreamingPreferencesSettings.BigFileType.Monolithic)
                    {
                        filePath = bigFile.BigFileMonolithicRootDir + "/" + bigFile.Name + ".bgf";
                        offset = AdaptiveProbeBigFileIndirectionData.GetMonolithicFileOffset(bigFileProbeRoot.indirectionData);
                    }

                    // The handle opened here belongs only to this call, whereas LoadDataImmediate
                    // reuses the handle supplied by the data entry.
                    var asyncfHandle = AsyncFileHandle.ScheduleOpenFile(filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
                    if (!AsyncFileHandle.HasFailed(in asyncfHandle))
                    {
                        // Byte count is cells times two; for example, a 32x16x8 grid has 4096
                        // cells and reads 8192 bytes.
                        var probeCount = resolution.x * resolution.y * resolution.z;
                        var dataSize = probeCount * (uint)UnsafeUtility.SizeOf<ushort>();
                        
                        // A Temp allocation is enough because the buffer is disposed before the
                        // method returns.
                        var loadingBuffer = new NativeArray<ushort>((int)probeCount, Allocator.Temp);

                        unsafe
                        {
                            ushort* loadingBufferAddress = (ushort*)loadingBuffer.GetUnsafePtr();

                            // A single command fetches the whole grid in one request of dataSize
                            // bytes.
                            var readCommands = AsyncReadCommandBuffer.Create(1, AsyncReadCommandBuffer.Flags.None);
                            AsyncReadCommandBuffer.AddCommand(ref readCommands, (byte*)loadingBufferAddress, offset, dataSize);
                            AsyncReadCommandBuffer.Submit(ref readCommands, ref asyncfHandle, true);

                            // Blocks the calling thread until the bytes land in loadingBuffer; the
                            // command buffer is then cleared and disposed, so nothing outlives the
                            // call.
                            AsyncReadCommandBuffer.WaitForCompletion(&readCommands);
                            AsyncReadCommandBuffer.Clear(&readCommands);
                            AsyncReadCommandBuffer.Dispose(&readCommands);

                            texture = new Texture3D((int)resolution.x, (int)resolution.y, (int)resolution.z, GraphicsFormat.R16_UInt, TextureCreationFlags.None);
                            // HideAndDontSave keeps the texture out of the hierarchy and out of
                            // saved scenes, and Unity does not unload it with scenes, so whoever
                            // receives it must destroy it explicitly.
                            texture.hideFlags = HideFlags.HideAndDontSave;

                            // Writes straight into the CPU copy of mip 0; Apply below then uploads
                            // it to the GPU.
                            ushort* textureDataAddress = (ushort*)texture.GetPixelData<ushort>(0).GetUnsafePtr();
                            UnsafeUtility.MemCpy(textureDataAddress, loadingBufferAddress, dataSize);

                            loadingBuffer.Dispose();

                            texture.Apply();
                        }
                    }
                }
            }

            return texture;
        }

        /// <summary>
        /// Returns the region's inverse scale and offset without any disk read. math.rcp inverts
        /// each component, so a stored (2, 4, 0.5) becomes (0.5, 0.25, 2), and a zero component
        /// gives infinity. Returns false with a default scaleOffset when datas is null or the index
        /// is past its end.
        /// </summary>
        public static bool LoadScaleOfset(ref AdaptiveProbeBigFile bigFile, uint dataIndex, StreamingPreferencesSettings.BigFileType mode, out AdaptiveProbeScaleOffset scaleOffset)
        {
            bool success = false;
            scaleOffset = default;

            if (bigFile.TOC == null || bigFile.TOC.Root == null)
            {
                Initialize(ref bigFile, mode);
            }

            if (bigFile.TOC != null && bigFile.TOC.Root != null)
            {
                var bigFileProbeRoot = (AdaptiveProbeBigFileRoot)bigFile.TOC.Root;

                if (bigFileProbeRoot.datas != null && dataIndex >= 0 && dataIndex < bigFileProbeRoot.datas.Length)
                {
                    ref var data = ref bigFileProbeRoot.datas[dataIndex];
                    scaleOffset.scale = math.rcp(data.description.scale);
                    scaleOffset.offset = data.description.offset;
                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Synchronously copies dataCount elements of T from one region's storage into data,
        /// starting at element dataOffset, and also reports the region's inverse scale and offset.
        /// The file position is the entry's monolithic offset (0 in shattered mode) plus srcOffset;
        /// srcOffset counts bytes, while dataOffset and dataCount count elements.
        /// </summary>
        public static bool LoadDataImmediate<T>(ref AdaptiveProbeBigFile bigFile, uint dataIndex, StreamingPreferencesSettings.BigFileType mode, uint srcOffset, ref T[] data, uint dataOffset, uint dataCount, out AdaptiveProbeScaleOffset scaleOffset) where T : unmanaged
        {
            bool success = false;
            scaleOffset = default;

            if (bigFile.TOC == null || bigFile.TOC.Root == null)
            {
                Initialize(ref bigFile, mode);
            }

            if (bigFile.TOC != null && bigFile.TOC.Root != null)
            {
                var bigFileProbeRoot = (AdaptiveProbeBigFileRoot)bigFile.TOC.Root;

                if (bigFileProbeRoot.datas != null && dataIndex >= 0 && dataIndex < bigFileProbeRoot.datas.Length)
                {
                    ref var bigFileProbeData = ref bigFileProbeRoot.datas[dataIndex];

                    // Perform the offset
                    long offset = 0;
                    // A shattered entry has a file to itself, so only monolithic mode needs the
                    // entry's position inside the shared file.
                    if (mode == StreamingPreferencesSettings.BigFileType.Monolithic)
                    {
                        offset = AdaptiveProbeBigFileData.GetMonolithicFileOffset(bigFileProbeData);
                    }

                    // The entry supplies the file path and the async handle; the handle is opened
                    // here only if it reports closed.
                    var fileHandle = bigFileProbeData.GetFileHandle();
                    if (AsyncFileHandle.IsClosed(in fileHandle.asyncHandle))
                    {
                        fileHandle.asyncHandle = AsyncFileHandle.ScheduleOpenFile(fileHandle.filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
                    }

                    if (!AsyncFileHandle.HasFailed(in fileHandle.asyncHandle))
                    {
                        // Scale and offset are filled as soon as the handle is usable, before the
                        // read is issued.
                        scaleOffset.scale = math.rcp(bigFileProbeData.description.scale);
                        scaleOffset.offset = bigFileProbeData.description.offset;

                        unsafe
                        {
                            // fixed pins the managed array so the GC cannot move it while the
                            // blocking read writes through the raw pointer. The array must hold at
                            // least dataOffset + dataCount elements, because the destination
                            // address is not bounds-checked. For example, with T = float,
                            // dataOffset = 10 and dataCount = 100, 400 file bytes land in bytes 40
                            // to 439 of the array.
                            fixed (void* dataPtr = data)
                            {
                                var readCommands = AsyncReadCommandBuffer.Create(1, AsyncReadCommandBuffer.Flags.None);
                                AsyncReadCommandBuffer.AddCommand(ref readCommands, (byte*)((nint)dataPtr + (nint)(dataOffset * UnsafeUtility.SizeOf<T>())), offset + srcOffset, dataCount * UnsafeUtility.SizeOf<T>());

                                AsyncReadCommandBuffer.Submit(ref readCommands, ref fileHandle.asyncHandle, false);

                                AsyncReadCommandBuffer.WaitForCompletion(&readCommands);
                                AsyncReadCommandBuffer.Clear(&readCommands);
                                AsyncReadCommandBuffer.Dispose(&readCommands);
                          
                                success = true;
                            }
                        }
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Pairs a big file with its region entries; a handle counts as valid whenever the big file
        /// reference is set, whatever datas holds.
        /// </summary>
        public struct CookHandle
        {
            public AdaptiveProbeBigFile bigFile;
            public AdaptiveProbeBigFileData[] datas;

            public static bool IsValid(in CookHandle handle)
            {
                return handle.bigFile != null;
            }
            
        }

        /// <summary>
        /// Runtime summary built by GetDescription; a default value, with zero regionCount, marks a
        /// big file that has no regions.
        /// </summary>
        public struct Description
        {
            /// <summary>
            /// Affine matrix whose first three columns are the header axes and whose last column is
            /// the translation.
            /// </summary>
            public Matrix4x4 transformation;
            public Vector3Int resolution;
            public uint regionSizeInBytes;
            public uint regionCount;
            public IrradianceDescription irradianceDesc;
            public ShadowDescription shadowDesc;
        }

        public struct IrradianceDescription
        {
            public bool enabled;
            public uint regionSizeInBytes;
            public IrradianceProbeRemap.SHRemapData remapData;
            public uint shStride;
            public bool useTextures;
            public bool useHalf;
            /// <summary>
            /// Raw when the header is not packed; otherwise chosen by dcScale.useHDRP in
            /// GetDescription.
            /// </summary>
            public IrradianceProbeEncoder.EncodingType encodingType;
            public IrradianceProbeEncoder.CompressionFlags compressionFlags;
        }

        public struct ShadowDescription
        {
            public bool enabled;
            public uint regionSizeInBytes;
            public int shadowResolution;
            public ShadowProbeCompressionType compression;
        }
    }

    /// <summary>
    /// One region's entry in the big file. It carries the scale and offset that LoadScaleOfset and
    /// LoadDataImmediate return with the scale inverted.
    /// </summary>
    public class AdaptiveProbeBigFileData : IBigFileData
    {
        [System.Serializable]
        public struct Description
        {
            /// <summary>
            /// Stored as is; the loaders hand out its per-component reciprocal.
            /// </summary>
            public Vector3 scale;
            public Vector3 offset;
        }

        public Description description;

        public AdaptiveProbeBigFileData(IBigFileTreeNode owner) : base(owner) { }
        /// <summary>
        /// Wraps the owning big file in a new tree node for each entry.
        /// </summary>
        public AdaptiveProbeBigFileData(BigFile owner) : base(new AdaptiveProbeBigFileTreeNode(owner)) { }
        /// <summary>
        /// Leaves the owner null until one is assigned, as AdaptiveProbeBigFileRoot.Serialize does
        /// for each entry it reads.
        /// </summary>
        public AdaptiveProbeBigFileData() : base(null) { }

        /// <summary>
        /// Valid only for entries loaded in shattered mode: for any other storage accessor type,
        /// the cast throws InvalidCastException.
        /// </summary>
        public static string GetShatteredFilePath(in AdaptiveProbeBigFileData data)
        {
            var storage = (BigFileShatteredAccess)data._bigFileDataStorageAccess;
            return storage.RelativeFilePath;
        }

        /// <summary>
        /// Byte position of this entry inside the shared monolithic file. Like the shattered
        /// lookup, the cast throws for entries loaded the other way.
        /// </summary>
        public static long GetMonolithicFileOffset(in AdaptiveProbeBigFileData data)
        {
            var storage = (BigFileMonolithicAccess)data._bigFileDataStorageAccess;
            return storage.OffsetInFile;
        }

        /// <summary>
        /// The same call sequence handles writing and reading, so reading fills description from
        /// whatever the writer stored under these names, after the base fields.
        /// </summary>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);

            serializer.Serialize(ref description.scale, "Scale");
            serializer.Serialize(ref description.offset, "Offset");
        }
    }

    /// <summary>
    /// The single entry that locates the indirection grid's bytes for LoadIndirectionImmediate; it
    /// adds no fields of its own.
    /// </summary>
    public class AdaptiveProbeBigFileIndirectionData : IBigFileData
    {
        public AdaptiveProbeBigFileIndirectionData(IBigFileTreeNode owner) : base(owner) { }
        public AdaptiveProbeBigFileIndirectionData(BigFile owner) : base(new AdaptiveProbeBigFileTreeNode(owner)) { }
        public AdaptiveProbeBigFileIndirectionData() : base(null) { }

        public static string GetShatteredFilePath(in AdaptiveProbeBigFileIndirectionData data)
        {
            var storage = (BigFileShatteredAccess)data._bigFileDataStorageAccess;
            return storage.RelativeFilePath;
        }

        public static long GetMonolithicFileOffset(in AdaptiveProbeBigFileIndirectionData data)
        {
            var storage = (BigFileMonolithicAccess)data._bigFileDataStorageAccess;
            return storage.OffsetInFile;
        }
    }

    /// <summary>
    /// Deserialized root of the big file: the grid header, the irradiance and shadow headers, the
    /// indirection entry and one data entry per region.
    /// </summary>
    public class AdaptiveProbeBigFileRoot : IBigFileRoot
    {
        /// <summary>
        /// Serialize refuses to read any other version number.
        /// </summary>
        public static readonly int VERSION = 1;

        [System.Serializable]
        public struct Header
        {
            public int version;
            /// <summary>
            /// Also sizes datas when reading, so it bounds the valid dataIndex values of the
            /// loaders.
            /// </summary>
            public int regionCount;
            public int regionSizeInBytes;
            public int resolutionX;
            public int resolutionY;
            public int resolutionZ;
            public int indirectionResolutionX;
            public int indirectionResolutionY;
            public int indirectionResolutionZ;
            public Vector3 xAxis;
            public Vector3 yAxis;
            public Vector3 zAxis;
            public Vector3 translation;
        }

        [System.Serializable]
        public struct IrradianceHeader
        {
            public bool enabled;
            public int regionSizeInBytes;
            public int shStride;
            public IrradianceProbeRemap.SHRemapDCScale dcScale;
            public bool useDCScale;
            public bool useHalfFormat;
            public bool isPacked;
            public bool useTextures;
            public bool compressedL0;
            public bool compressedL1L2;
        }

        [System.Serializable]
        public struct ShadowHeader
        {
            public bool enabled;
            public int regionSizeInBytes;
            public int shadowResolution;
            public ShadowProbeCompressionType compression;
        }

        public Header header;

        public IrradianceHeader irradianceHeader;
        public ShadowHeader shadowHeader;

        public AdaptiveProbeBigFileData[] datas;

        public AdaptiveProbeBigFileIndirectionData indirectionData;

        public AdaptiveProbeBigFileRoot(BigFile owner) : base(owner) { }

        /// <summary>
        /// One routine both writes and reads; it branches on IsReading only where instances must be
        /// created or values converted.
        /// </summary>
        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            base.Serialize(serializer, parentDataVersion);

            // The version is stored negated: writing version 1 puts -1 in the stream, and the
            // second negation restores the in-memory value, so reading a stored -1 leaves 1 in the
            // field. The two negations must stay paired, or the check below would compare the
            // wrong sign.
            header.version = -header.version;
            serializer.Serialize(ref header.version, "Version");
            header.version = -header.version;

            // On a mismatch, both feature headers are disabled and the rest of the stream is
            // skipped without touching datas or indirectionData. On the fresh root that Initialize
            // builds, these remain unset, so GetDescription returns a default Description. Writing
            // never takes this branch.
            if (serializer.IsReading() && header.version != VERSION)
            {
                IDrasarioLogger.LogError<GraphicsLogTag>("AdaptiveProbeBigFile", $"Invalid version : {this.Owner.name}", this.Owner);
                irradianceHeader.enabled = false;
                shadowHeader.enabled = false;
                return;
            }

            serializer.Serialize(ref header.regionCount, "RegionCount");
            serializer.Serialize(ref header.regionSizeInBytes, "RegionSizeInBytes");
            serializer.Serialize(ref header.resolutionX, "ResolutionX");
            serializer.Serialize(ref header.resolutionY, "ResolutionY");
            serializer.Serialize(ref header.resolutionZ, "ResolutionZ");
            serializer.Serialize(ref header.indirectionResolutionX, "IndirectionResolutionX");
            serializer.Serialize(ref header.indirectionResolutionY, "IndirectionResolutionY");
            serializer.Serialize(ref header.indirectionResolutionZ, "IndirectionResolutionZ");
            serializer.Serialize(ref header.xAxis, "XAxis");
            serializer.Serialize(ref header.yAxis, "YAxis");
            serializer.Serialize(ref header.zAxis, "ZAxis");
            serializer.Serialize(ref header.translation, "Translation");

            serializer.Serialize(ref irradianceHeader.enabled, "irradianceEnabled");
            serializer.Serialize(ref irradianceHeader.regionSizeInBytes, "IrradianceRegionSizeInBytes");
            serializer.Serialize(ref irradianceHeader.shStride, "ShStride");
            serializer.Serialize(ref irradianceHeader.useDCScale, "UseDcScale");
            serializer.Serialize(ref irradianceHeader.dcScale.l1Scale, "DC_L1Scale");
            serializer.Serialize(ref irradianceHeader.dcScale.l2Scale, "DC_L2Scale");
            serializer.Serialize(ref irradianceHeader.dcScale.useHDRP, "DC_UseHDRP");
            serializer.Serialize(ref irradianceHeader.useHalfFormat, "UseHalf");
            serializer.Serialize(ref irradianceHeader.isPacked, "IsPacked");
            serializer.Serialize(ref irradianceHeader.useTextures, "UseTextures");
            serializer.Serialize(ref irradianceHeader.compressedL0, "CompressedL0");
            serializer.Serialize(ref irradianceHeader.compressedL1L2, "CompressedL1L2");

            serializer.Serialize(ref shadowHeader.enabled, "shadowEnabled");
            serializer.Serialize(ref shadowHeader.regionSizeInBytes, "ShadowRegionSizeInBytes");
            serializer.Serialize(ref shadowHeader.shadowResolution, "shadowResolution");
            // The enum is serialized as its int value and converted back only when reading; when
            // writing, castedCompression just carries the current value out.
            int castedCompression = (int)shadowHeader.compression;
            serializer.Serialize(ref castedCompression, "compressionType");
            if(serializer.IsReading())
            {
                shadowHeader.compression = (ShadowProbeCompressionType)castedCompression;
            }

            // Reading needs a live instance, owned by this root's big file, for SerializeObject to
            // fill; writing uses the existing one.
            if (serializer.IsReading())
            {
                indirectionData = new AdaptiveProbeBigFileIndirectionData(this.Owner);
            }
            serializer.SerializeObject(ref indirectionData, "IndirectionData", parentDataVersion);

            // The array is sized from the region count read earlier in this method. A count of 0
            // gives an empty array, which GetDescription treats as having no data.
            if (serializer.IsReading())
            {
                datas = new AdaptiveProbeBigFileData[header.regionCount];
            }
            serializer.SerializeObjects(ref datas, "Datas", parentDataVersion);
            
            if (serializer.IsReading())
            {
                // Each read entry gets a new tree node on the owning big file, replacing whatever
                // owner it was constructed with.
                for(int i = 0; i < datas.Length; i++)
                {
                    datas[i].Owner = new AdaptiveProbeBigFileTreeNode(this.Owner);
                }
            }
        }
    }

    /// <summary>
    /// Tree node type given to every probe entry created in this file.
    /// </summary>
    public class AdaptiveProbeBigFileTreeNode : IBigFileTreeNode
    {
        public AdaptiveProbeBigFileTreeNode(BigFile owner) : base(owner) { }
    }
}
