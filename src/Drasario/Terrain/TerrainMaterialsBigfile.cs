/*
 * Loads a table of contents of terrain material records from a big file and turns those records
 * into GPU resources: one TerrainTextureArray each for color, normal and MRAOH maps, and a
 * structured GraphicsBuffer of per-material parameters. Each resource is built lazily by its
 * property getter and released by Unload, and the next access rebuilds it. BuildTextureArray
 * initializes the TOC if needed and has each material record read its texture bytes from the big
 * file. It then inserts each texture into the array and stores the returned slot in the record.
 * The parameters buffer copies those slots when it is built, so it should be built after the three
 * arrays.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using Unity.Collections.LowLevel.Unsafe;


namespace Drasario.Terrain
{
    /// <summary>
    /// Gathers all the terrain material data (albedo / NormalMAP / MRAOH) into big files.
    /// </summary>
    [System.Serializable]
    [CreateAssetMenu(fileName = "TerrainMaterialsBigfile", menuName = "Drasario/Terrain/Big files/Terrain material big file", order = 0)]
    public class TerrainMaterialsBigfile : Drasario.Streaming.BigFile.BigFile
    {
        /// <summary>
        /// Chooses which quality setting's mip shift BuildTextureArray applies. Only Initialize
        /// sets it, and while it stays Undefined the shift is 0.
        /// </summary>
        MaterialsType _matType;

        /// <summary>
        /// True as soon as a TOC object exists, even if reading it produced no materials.
        /// </summary>
        public bool Initialized => TOC != null;

        /// <summary>
        /// Null until Initialize has created the TOC. The cast holds because CreateTOCAndRoot
        /// installs a TerrainMaterialsBigfileRoot.
        /// </summary>
        TerrainMaterialsBigfileRoot MaterialsBigfileRoot => (TerrainMaterialsBigfileRoot)TOC?.Root;
        public System.Collections.Generic.List<TerrainMaterialsBigfileMaterialData> Materials => MaterialsBigfileRoot?.MaterialsData;

        /// <summary>
        /// These settings are shared by all three texture arrays; the negative bias makes sampling
        /// pick slightly sharper mips.
        /// </summary>
        public const bool USE_MIPS = true;
        const UnityEngine.FilterMode FILTER_MODE = UnityEngine.FilterMode.Bilinear;
        const int ANISO_LEVEL = 1;
        const float MIP_BIAS = -0.5f;

        TerrainTextureArray _albedoTextureArray;
        public TerrainTextureArray AlbedoTextureArray
        {
            get
            {
                // Rebuilt when missing or empty. BuildTextureArray leaves the field null when
                // there are no materials or creation fails, so this getter can return null and
                // then tries again on the next access.
                if (_albedoTextureArray == null || _albedoTextureArray.MaxTextureCount == 0)
                {
                    BuildTextureArray(ref _albedoTextureArray, TerrainMaterialScriptableObject.TerrainMaterialTextureType.ColorMap, _matType);
                }
                return _albedoTextureArray;
            }
        }

        TerrainTextureArray _normalTextureArray;
        public TerrainTextureArray NormalTextureArray
        {
            get
            {
                // Same lazy build and same possible null result as the albedo array.
                if (_normalTextureArray == null || _normalTextureArray.MaxTextureCount == 0)
                {
                    BuildTextureArray(ref _normalTextureArray, TerrainMaterialScriptableObject.TerrainMaterialTextureType.NormalMap, _matType);
                }
                return _normalTextureArray;
            }
        }

        TerrainTextureArray _MRAOHTextureArray;
        public TerrainTextureArray MRAOHTextureArray
        {
            get
            {
                if (_MRAOHTextureArray == null || _MRAOHTextureArray.MaxTextureCount == 0)
                {
                    BuildTextureArray(ref _MRAOHTextureArray, TerrainMaterialScriptableObject.TerrainMaterialTextureType.MRAOHMap, _matType);

                }
                return _MRAOHTextureArray;
            }
        }

        GraphicsBuffer _GPUMaterialParameters;
        public GraphicsBuffer GPUMaterialsParameters
        {
            get
            {
                // Built once and then kept, so texture arrays rebuilt later do not update the
                // indices stored in it until Unload clears the field. The field stays null while
                // there are no materials, and the build is tried again on each access.
                if (_GPUMaterialParameters == null)
                {
                    BuildMaterialsParameters(ref _GPUMaterialParameters);
                }
                return _GPUMaterialParameters;
            }
        }

        /// <summary>
        /// One element of the parameters buffer, filled from a material record by
        /// UpdateMaterialsParameters. The field order and types set the per-element byte layout
        /// that readers of the buffer see.
        /// </summary>
        public struct MaterialParameters
        {
            public float heightOffset;
            public float heightScale;
            public float tilingPerMeter;

            // Bit 0: Hex tiling enabled/disabled
            public uint flags;
            public float hexTilingRotationStrength;

            public int colormapTextureIndex;
            public float colorMapOpacity;
            public Vector2 colorMapTiling;
            public Vector2 colorMapOffset;

            public int mraohTextureIndex;
            public float mraohMapOpacity;
            public Vector2 mraohMapTiling;
            public Vector2 mraohMapOffset;

            public int normalTextureIndex;
            public float normalMapOpacity;
            public Vector2 normalMapTiling;
            public Vector2 normalMapOffset;

            /// <summary>
            /// The managed size of the struct, used as the buffer stride so each element spans one
            /// struct.
            /// </summary>
            public static readonly int Stride = UnsafeUtility.SizeOf<MaterialParameters>();
        }

        /// <summary>
        /// Bit values that are OR'd into MaterialParameters.flags.
        /// </summary>
        public enum MaterialFlag
        {
            HexTilingOn = 1 << 0,
        }

        public enum MaterialsType
        {
            Undefined,
            Decal,
            Detail
        };

        // Initialize not static to allow unique values depending on BigFile user. This can't imply a different data set.
        public void Initialize(MaterialsType matType) {
            // The material type is updated on every call, but the TOC is read only by a call that
            // finds it missing. An unsupported big file type logs an error and leaves the TOC
            // null, so Initialized stays false and Materials stays null.
            _matType = matType;
            if (TOC == null)
            {
                string tocRootDir = null;
                switch (TrueSingleton<Streaming.StreamingPreferencesSettings>.Instance.BigFileTypeToUse)
                {
                    case Streaming.StreamingPreferencesSettings.BigFileType.Shattered:
                        tocRootDir = BigFileShatteredRootDir;
                        break;
                    case Streaming.StreamingPreferencesSettings.BigFileType.Monolithic:
                        tocRootDir = BigFileMonolithicRootDir;
                        break;
                    default:
                        IDrasarioLogger.LogError<TerrainTags>("BigFile", "Unsupported bigfile type to use");
                        break;
                }
                if (tocRootDir != null)
                {
                    TOC = CreateTOCAndRoot();
                    DeserializeTOC(tocRootDir, TOC);
                }
            }
        }

        const string TOC_FILENAME_POSTFIX = "_BigFileTOC.txt";
        const string MONOLITHIC_FILENAME_POSTFIX = "_BigFileData.bgf";

        public override BigFileTOC CreateTOCAndRoot()
        {
            base.CreateTOCAndRoot();

            // The root is a TerrainMaterialsBigfileRoot, which the MaterialsBigfileRoot cast
            // depends on.
            var toc = new BigFileTOC(this) {Root = new TerrainMaterialsBigfileRoot(this)};
            return toc;
        }

        public void OnEnable()
        {
            base.OnEnable();
        }

        public override void Unload()
        {
            // Each GPU resource is released and its field set to null, so the lazy getters rebuild
            // it on the next access.
            base.Unload();
            if (_albedoTextureArray != null)
            {
                _albedoTextureArray.Release();
                _albedoTextureArray = null;
            }
            if (_normalTextureArray != null)
            {
                _normalTextureArray.Release();
                _normalTextureArray = null;
            }
            if (_MRAOHTextureArray != null)
            {
                _MRAOHTextureArray.Release();
                _MRAOHTextureArray = null;
            }

            if (_GPUMaterialParameters != null)
            {
                _GPUMaterialParameters.Release();
                _GPUMaterialParameters = null;
            }
        }

        /// <summary>
        /// Makes the three texture arrays build in a fixed order, yielding between builds so the
        /// work is split into separate continuations. The parameters buffer is not built here.
        /// </summary>
        public async Task PreloadData()
        {
            _ = AlbedoTextureArray;
            await Task.Yield();
            _ = NormalTextureArray;
            await Task.Yield();
            _ = MRAOHTextureArray;
            await Task.Yield();
        }

        public int GetTextureSideSize(TerrainMaterialScriptableObject.TerrainMaterialTextureType textureType)
        {
            // -1 means no TOC has been loaded.
            if (MaterialsBigfileRoot == null)
                return -1;
            return MaterialsBigfileRoot.GetTextureSideSize(textureType);
        }

        public GraphicsFormat GetTextureFormat(TerrainMaterialScriptableObject.TerrainMaterialTextureType textureType)
        {
            // Returns the enum default, GraphicsFormat.None, when no TOC has been loaded.
            if (MaterialsBigfileRoot == null)
                return default;
            return MaterialsBigfileRoot.GetTextureFormat(textureType);
        }

        void BuildMaterialsParameters(ref GraphicsBuffer gpuBuffer)
        {
            // Any previous buffer is released first. With no materials the reference is left null.
            if (gpuBuffer != null)
            {
                gpuBuffer.Release();
                gpuBuffer = null;
            }
            if (Materials != null && Materials.Count > 0)
            {
                // One structured element per material, each Stride bytes wide, so element i
                // matches Materials[i].
                gpuBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, GraphicsBuffer.UsageFlags.None, Materials.Count, MaterialParameters.Stride)
                {
                    name = "TerrainMaterials.MaterialParametersBuffer"
                };
                UpdateMaterialsParameters(gpuBuffer);
            }
        }

        void UpdateMaterialsParameters(GraphicsBuffer gpuBuffer)
        {
            // Expects Materials to be non-null; its only caller, BuildMaterialsParameters, checks
            // this first.
            var nbMaterials = Materials.Count;
            var materials = new MaterialParameters[nbMaterials];
            for (int i = 0; i < nbMaterials; i++)
            {
                var m = Materials[i];
                materials[i].heightOffset = m.HeightOffset;
                materials[i].heightScale = m.HeightScale;
                materials[i].tilingPerMeter = m.TilingPerMeter;
                // Hex tiling becomes bit 0: flags is 1 when it is enabled and 0 otherwise.
                materials[i].flags = (uint)(m.UseHexTiling ? MaterialFlag.HexTilingOn : 0);
                materials[i].hexTilingRotationStrength = m.HexTilingRotationStrength;

                // These indices are whatever BuildTextureArray last stored: -1 before that array
                // was built, or when the material had no data for that map.
                materials[i].colormapTextureIndex = m.ColorMapIndexInTextureArray;
                materials[i].colorMapOpacity = m.ColorMapOpacity;
                materials[i].colorMapTiling = m.ColorMapTiling;
                materials[i].colorMapOffset = m.ColorMapOffset;

                materials[i].mraohTextureIndex = m.MRAOHMapIndexInTextureArray;
                materials[i].mraohMapOpacity = m.MRAOHMapOpacity;
                materials[i].mraohMapTiling = m.MRAOHMapTiling;
                materials[i].mraohMapOffset = m.MRAOHMapOffset;

                materials[i].normalTextureIndex = m.NormalMapIndexInTextureArray;
                materials[i].normalMapOpacity = m.NormalMapOpacity;
                materials[i].normalMapTiling = m.NormalMapTiling;
                materials[i].normalMapOffset = m.NormalMapOffset;
            }

            // Copies every element from the start of the managed array to the start of the buffer.
            gpuBuffer.SetData(materials, 0, 0, nbMaterials);
        }
        void BuildTextureArray(ref TerrainTextureArray textureArray, TerrainMaterialScriptableObject.TerrainMaterialTextureType textureType, MaterialsType materialType)
        {
            // An unset type only logs a warning. Detail is then passed to Initialize below, which
            // also stores it in _matType when the TOC still has to be loaded.
            if (materialType == MaterialsType.Undefined)
            {
                IDrasarioLogger.LogWarning<TerrainTags>(GetType().Name, "material type was not set");
                materialType = MaterialsType.Detail;
            }

            // A rebuild always starts from a released, null array, so the creation check further
            // down depends only on the materials.
            if (textureArray != null)
            {
                textureArray.Release();
                textureArray = null;
            }
            if (Materials == null)
                Initialize(materialType);

            // Global setting to specify the reduction in resolution of terrain material textures
            int mipReduction = 0;
            var terrainQuality = TrueSingleton<TerrainGlobals>.Instance.TerrainQuality;
            if (terrainQuality != null)
            {
                switch (_matType)
                {
                    case MaterialsType.Decal:
                        mipReduction = terrainQuality.DecalTextureResReductionMIPShift;
                        break;
                    case MaterialsType.Detail:
                        mipReduction = terrainQuality.DetailTextureResReductionMIPShift;
                        break;
                }
            }

            if (textureArray == null && Materials != null && Materials.Count > 0)
            {
                try
                {
                    // The side is reduced by the shift, and the depth is one slice per material.
                    // The array is named after the texture type and this asset.
                    textureArray = new TerrainTextureArray(GetTextureSideSize(textureType) / (1 << mipReduction),
                            Materials.Count,
                            GetTextureFormat(textureType), USE_MIPS, FILTER_MODE, ANISO_LEVEL, MIP_BIAS)
                    {
                        TextureArray =
                            {
                                name = "Terrain Materials - " + textureType + " - " + name
                            }
                        };
                }
                catch (System.Exception e)
                {
                    // On failure the method returns before any texture is loaded, so the stored
                    // indices of the materials stay as they were.
                    textureArray = null;
                    IDrasarioLogger.LogError<TerrainTags>(GetType().Name, e.Message + "\n" + e.Source + "\n" + e.StackTrace);
                    IDrasarioLogger.LogWarning<TerrainTags>(GetType().Name, "Texture array not created");
                    return;
                }
            }

            if (Materials != null)
            {
                // Textures are read only when a texture array with an underlying texture exists.
                if (textureArray?.TextureArray != null)
                {
                    foreach (var m in Materials)
                    {
                        // Passes the full side size plus the shift. LoadTexture creates a texture
                        // at the reduced size and skips the larger mips in the stored data.
                        var tex = m.LoadTexture(textureType, GetTextureSideSize(textureType), GetTextureFormat(textureType), mipReduction);
                        if (tex != null)
                        {
                            // The slot returned by InsertTexture is recorded for the parameters
                            // buffer. A material with no data for this map gets -1.
                            m.SetIndexInTextureArray(textureType, textureArray.InsertTexture(tex, 0));
                        }
                        else
                        {
                            m.SetIndexInTextureArray(textureType, -1);
                        }
                        // The temporary texture is destroyed once it has been inserted.
                        DestroyImmediate(tex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// One material's record in the big file TOC: where the bytes of its three textures lie in the
    /// data, the parameters that go into the GPU buffer, and the texture array slots assigned at
    /// runtime.
    /// </summary>
    public class TerrainMaterialsBigfileMaterialData : Streaming.BigFile.IBigFileData
    {
        /// <summary>
        /// Version 2 added the GUID, version 3 the per-map opacity, tiling and offset, and version
        /// 4 the hex tiling fields.
        /// </summary>
        protected const byte TOC_SERIALIZED_LATEST_VERSION = 4;
        DrasarioGUID _guid;
        int _colorMapDataStartOffset;
        int _colorMapDataSize;
        int _mraohMapDataStartOffset;
        int _mraohMapDataSize;
        int _normalMapDataStartOffset;
        int _normalMapDataSize;

        float _heightOffset;

        public float HeightOffset => _heightOffset;
        public float HeightScale => _heightScale;
        public float TilingPerMeter => _tilingPerMeter;
        public bool UseHexTiling => _useHexTiling;
        public float HexTilingRotationStrength => _hexTilingRotationStrength;

        public float ColorMapOpacity => _colorMapOpacity;
        public Vector2 ColorMapTiling => _colorMapTiling;
        public Vector2 ColorMapOffset => _colorMapOffset;

        public float MRAOHMapOpacity => _mraohMapOpacity;
        public Vector2 MRAOHMapTiling => _mraohMapTiling;
        public Vector2 MRAOHMapOffset => _mraohMapOffset;

        public float NormalMapOpacity => _normalMapOpacity;
        public Vector2 NormalMapTiling => _normalMapTiling;
        public Vector2 NormalMapOffset => _normalMapOffset;

        public int ColorMapIndexInTextureArray => _colorMapIndexInTextureArray;
        public int MRAOHMapIndexInTextureArray => _mraohMapIndexInTextureArray;
        public int NormalMapIndexInTextureArray => _normalMapIndexInTextureArray;

        /// <summary>
        /// Slots in the texture arrays. They stay -1 until BuildTextureArray assigns them and are
        /// never serialized.
        /// </summary>
        int _colorMapIndexInTextureArray = -1;
        float _colorMapOpacity = 1f;
        Vector2 _colorMapTiling = Vector2.one;
        Vector2 _colorMapOffset = Vector2.zero;

        int _mraohMapIndexInTextureArray = -1;
        float _mraohMapOpacity = 1f;
        Vector2 _mraohMapTiling = Vector2.one;
        Vector2 _mraohMapOffset = Vector2.zero;

        int _normalMapIndexInTextureArray = -1;
        float _normalMapOpacity = 1f;
        Vector2 _normalMapTiling = Vector2.one;
        Vector2 _normalMapOffset = Vector2.zero;

        /// <summary>
        /// The initializer defaults stay in effect for fields that older data versions do not
        /// contain.
        /// </summary>
        float _heightScale = 1f;
        float _tilingPerMeter = 0.5f;
        bool _useHexTiling = true;
        float _hexTilingRotationStrength = 1.5f;

        public TerrainMaterialsBigfileMaterialData(TerrainMaterialsBigfileRoot owner) : base(owner)
        {
        }

        public TerrainMaterialsBigfileMaterialData() : base(null)
        {
        }
        public override byte GetTocSerializedLatestVersion() => TOC_SERIALIZED_LATEST_VERSION;

        public override void Serialize(ISerializer serializer, byte parentDataVersion = 0)
        {
            // The same ref calls both read and write, so this order is the stored field order and
            // has to match existing data.
            base.Serialize(serializer, parentDataVersion);
            if (_version >= 2)
            {
                // The GUID goes through its string form; on read, the parsed string replaces the
                // field.
                var guidString = _guid.ToString();
                serializer.Serialize(ref guidString, "guid");
                _guid = DrasarioGUID.Create(guidString);
            }

            serializer.Serialize(ref _colorMapDataStartOffset, "ColorMapDataStartOffset");
            serializer.Serialize(ref _colorMapDataSize, "ColorMapDataSize");
            if (_version >= 3)
            {
                serializer.Serialize(ref _colorMapOpacity, "ColorMapOpacity");
                serializer.Serialize(ref _colorMapTiling, "ColorMapTiling");
                serializer.Serialize(ref _colorMapOffset, "ColorMapOffset");
            }

            serializer.Serialize(ref _mraohMapDataStartOffset, "MraohMapDataStartOffset");
            serializer.Serialize(ref _mraohMapDataSize, "MraohMapDataSize");
            if (_version >= 3)
            {
                serializer.Serialize(ref _mraohMapOpacity, "MraohMapOpacity");
                serializer.Serialize(ref _mraohMapTiling, "MraohMapTiling");
                serializer.Serialize(ref _mraohMapOffset, "MraohMapOffset");
            }

            serializer.Serialize(ref _normalMapDataStartOffset, "NormalMapDataStartOffset");
            serializer.Serialize(ref _normalMapDataSize, "NormalMapDataSize");
            if (_version >= 3)
            {
                serializer.Serialize(ref _normalMapOpacity, "NormalMapOpacity");
                serializer.Serialize(ref _normalMapTiling, "NormalMapTiling");
                serializer.Serialize(ref _normalMapOffset, "NormalMapOffset");
            }

            serializer.Serialize(ref _heightOffset, "HeightOffset");
            serializer.Serialize(ref _heightScale, "HeightScale");
            serializer.Serialize(ref _tilingPerMeter, "TilingPerMeter");

            if (_version >= 4)
            {
                serializer.Serialize(ref _useHexTiling, "_useHexTiling");
                serializer.Serialize(ref _hexTilingRotationStrength, "_hexTilingRotationStrength");
            }
        }

        public Texture2D LoadTexture(TerrainMaterialScriptableObject.TerrainMaterialTextureType textureTtype, int sideSize, GraphicsFormat format, int startMip)
        {
            Texture2D tex = null;
            // Picks the byte range for the requested map; an unmatched type leaves tex null.
            switch (textureTtype)
            {
                case TerrainMaterialScriptableObject.TerrainMaterialTextureType.ColorMap:
                    tex = LoadSimple(_colorMapDataStartOffset, _colorMapDataSize, sideSize, format, startMip);
                    break;
                case TerrainMaterialScriptableObject.TerrainMaterialTextureType.MRAOHMap:
                    tex = LoadSimple(_mraohMapDataStartOffset, _mraohMapDataSize, sideSize, format, startMip);
                    break;
                case TerrainMaterialScriptableObject.TerrainMaterialTextureType.NormalMap:
                    tex = LoadSimple(_normalMapDataStartOffset, _normalMapDataSize, sideSize, format, startMip);
                    break;
            }
            // Uploads without regenerating mips, since the mip chain comes from the file, and
            // drops the CPU-side copy.
            tex?.Apply(false, makeNoLongerReadable: true);
            return tex;
        }

        public void SetIndexInTextureArray(TerrainMaterialScriptableObject.TerrainMaterialTextureType textureTtype, int index)
        {
            switch (textureTtype)
            {
                case TerrainMaterialScriptableObject.TerrainMaterialTextureType.ColorMap:
                    _colorMapIndexInTextureArray = index;
                    break;
                case TerrainMaterialScriptableObject.TerrainMaterialTextureType.MRAOHMap:
                    _mraohMapIndexInTextureArray = index;
                    break;
                case TerrainMaterialScriptableObject.TerrainMaterialTextureType.NormalMap:
                    _normalMapIndexInTextureArray = index;
                    break;
            }
        }
        Texture2D LoadSimple(long textureOffset, int textureDataSize, int sideSize, GraphicsFormat format, int startMip)
        {
            // No stored data means no texture, which the caller turns into slot -1.
            if (textureDataSize > 0)
            {
                // Created at side >> startMip with a mip chain, so its raw data buffer receives
                // the reduced chain's bytes.
                var tex = new Texture2D(sideSize >> startMip, sideSize >> startMip, format, TextureCreationFlags.MipChain)
                {
                    name = System.Reflection.MethodBase.GetCurrentMethod().Name
                };
                var rawData = tex.GetRawTextureData<byte>();
                // The byte size of the first startMip levels of the full-size chain, which come
                // before the smaller levels in the stored data. With a 2048 side and startMip 1,
                // the 2048 level is skipped and reading starts at the 1024 level, which matches
                // the 1024 texture.
                uint mipChainSize = UnityEngine.Experimental.Rendering.GraphicsFormatUtility.ComputeMipChainSize(sideSize, sideSize, format, startMip);
                textureOffset += mipChainSize;
                textureDataSize -= (int)mipChainSize;
                LoadFromMonolithicFile(rawData, textureOffset, textureDataSize, tex, sideSize, startMip, format);

                return tex;
            }
            return null;
        }

        /// <summary>
        /// Reads size bytes at offset directly into the texture's raw memory and blocks until they
        /// arrive.
        /// </summary>
        unsafe void LoadFromMonolithicFile(
            Unity.Collections.NativeArray<byte> rawData,
            long offset,
            int size,
            Texture2D texture,
            int sideSize,
            int startMip,
            GraphicsFormat format)
        {
            var handle = GetFileHandle();
            if (handle != null)
            {
                // Opens the asynchronous handle again if it has been closed.
                if (AsyncFileHandle.IsClosed(in handle.asyncHandle))
                {
                    handle.asyncHandle = AsyncFileHandle.ScheduleOpenFile(handle.filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
                }
                if (!AsyncFileHandle.HasFailed(in handle.asyncHandle))
                {
                    var dstAddr = (byte*)rawData.GetUnsafePtr();
                    // offset from start of data section
                    offset += (_bigFileDataStorageAccess as Streaming.BigFile.BigFileMonolithicAccess).OffsetInFile;
                    _readCmdBuffer = AsyncReadCommandBuffer.Create(2u);
                    AsyncReadCommandBuffer.AddCommand(ref _readCmdBuffer, dstAddr, offset, size);
                    AsyncReadCommandBuffer.Submit(ref _readCmdBuffer, ref handle.asyncHandle, false);
                    // Waiting here makes the read synchronous, so the raw data is filled before
                    // LoadTexture applies the texture.
                    AsyncReadCommandBuffer.WaitForCompletion(ref _readCmdBuffer);

                    EndLoading();
                }
            }
            else
            {
                // Without a file handle, a reader is used instead: it seeks relative to its
                // current position and fills the whole raw data span.
                var br = BigFileStartReadAccess();
                if (br != null)
                {
                    br.BaseStream.Seek(offset, System.IO.SeekOrigin.Current);
                    br.Read(rawData.AsSpan());
                    BigFileStopReadAccess();
                }
            }

        }
    }
}
