using UnityEngine;
using Drasario.Streaming.BigFile;
using Drasario.Streaming;
using Unity.Mathematics;
using Unity.Collections;
#if UNITY_EDITOR
#endif
using System.Runtime.InteropServices;
using Drasario.Physics.DOTS;
using Drasario.Graphics;
using Drasario.Graphics.ProceduralPlacement;
using Drasario.Graphics.ClusterInstancing;
using Drasario.Common;

#if PROFILE
using Drasario.Debugging.Profiling;
#endif

namespace Drasario.Terrain
{
    [CreateAssetMenu(fileName = "TerrainBigFile", menuName = "Drasario/Terrain/Big files/Terrain big file", order = 0)]
    [System.Serializable]
    public class TerrainBigFile : Drasario.Streaming.BigFile.BigFile
    {
        private static readonly string  SrcBlendProperty = "_SrcBlend";
        private static readonly string  DstBlendProperty = "_DstBlend";

        public const byte INVALID_MATERIAL_INDEX = 255;

        private const string TOC_FILENAME = "BigFileTOC.txt";
        private const string MONOLITHIC_FILENAME = "BigFileData.bgf";

        static readonly string DefaultBakeSplatMapRuntimeShaderName = "BakeSplatMap_Runtime";
        static readonly string DefaultBuildNormalMapShaderName = "NormalmapFromHeightmap";
        static readonly string DefaultOverSampleTerrainHeightShaderName = "OverSampleTerrainHeight";

        [SerializeField]
        ComputeShader _bakeSplatMapRuntimeShader = null;

        [SerializeField]
        ComputeShader _buildNormalMapShader = null;

        [SerializeField]
        Shader _bakeMeshDecalsRuntimeShader = null;

        [SerializeField]
        Shader _bakeQuadDecalsRuntimeShader = null;

        [SerializeField]
        Shader _bakeSplineDecalsRuntimeShader = null;

        [SerializeField]
        Shader _directDrawMeshDecalsShader = null;

        [SerializeField]
        Shader _directDrawQuadDecalsShader = null;

        [SerializeField]
        Shader _directDrawSplineDecalsShader = null;

        [SerializeField]
        ComputeShader _terrainRVTComputeShader = null;

        [SerializeField]
        ComputeShader _terrainNodesStreamingRequestsShader = null;

        [SerializeField]
        ComputeShader _overSampleTerrainHeightShader = null;   

        public ComputeShader OverSampleTerrainHeightShader => _overSampleTerrainHeightShader;

        [SerializeField]
        bool _debugOutputTexturesToImages = false;              

        [SerializeField]
        float _tileSizeInMeters = 128f; // Default value is 128m        

        [SerializeField]
        int _textureSideSize = 257;             

        public ComputeShader BakeSplatMapRuntimeShader => _bakeSplatMapRuntimeShader;

        public ComputeShader BuildNormalMapShader => _buildNormalMapShader;
        
        [Header("Decals")]
        [SerializeField]
        Drasario.Graphics.TextureBigFile _decalTextureBigFile;
        public ref Drasario.Graphics.TextureBigFile DecalTextureBigFile => ref _decalTextureBigFile;

        [SerializeField]
        Drasario.Graphics.TextureCubeBigFile _reflectionProbeTextureBigFile;
        public ref Drasario.Graphics.TextureCubeBigFile ReflectionProbeTextureBigFile => ref _reflectionProbeTextureBigFile;

        Material _bakeMeshDecalsRuntimeOpaqueMaterial = null;
        public Material BakeMeshDecalsRuntimeOpaqueMaterial
        {
            get
            {
                if (_bakeMeshDecalsRuntimeShader != null )
                {
                    if( _bakeMeshDecalsRuntimeOpaqueMaterial == null || _bakeMeshDecalsRuntimeOpaqueMaterial.shader != _bakeMeshDecalsRuntimeShader)
                    {
                        _bakeMeshDecalsRuntimeOpaqueMaterial = new Material(_bakeMeshDecalsRuntimeShader);
                        _bakeMeshDecalsRuntimeOpaqueMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.One);
                        _bakeMeshDecalsRuntimeOpaqueMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.Zero);
                    }
                }
                return _bakeMeshDecalsRuntimeOpaqueMaterial;
            }
        }

        Material _bakeMeshDecalsRuntimeTransparentMaterial = null;
        public Material BakeMeshDecalsRuntimeTransparentMaterial
        {
            get
            {
                if (_bakeMeshDecalsRuntimeShader != null)
                {
                    if (_bakeMeshDecalsRuntimeTransparentMaterial == null || _bakeMeshDecalsRuntimeTransparentMaterial.shader != _bakeMeshDecalsRuntimeShader)
                    {
                        _bakeMeshDecalsRuntimeTransparentMaterial = new Material(_bakeMeshDecalsRuntimeShader);
                        _bakeMeshDecalsRuntimeTransparentMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        _bakeMeshDecalsRuntimeTransparentMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    }
                }
                return _bakeMeshDecalsRuntimeTransparentMaterial;
            }
        }

        Material _bakeQuadDecalsRuntimeOpaqueMaterial = null;
        public Material BakeQuadDecalsRuntimeOpaqueMaterial
        {
            get
            {
                if (_bakeQuadDecalsRuntimeShader != null)
                {
                    if (_bakeQuadDecalsRuntimeOpaqueMaterial == null || _bakeQuadDecalsRuntimeOpaqueMaterial.shader != _bakeQuadDecalsRuntimeShader)
                    {
                        _bakeQuadDecalsRuntimeOpaqueMaterial = new Material(_bakeQuadDecalsRuntimeShader);
                        _bakeQuadDecalsRuntimeOpaqueMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.One);
                        _bakeQuadDecalsRuntimeOpaqueMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.Zero);
                    }
                }
                return _bakeQuadDecalsRuntimeOpaqueMaterial;
            }
        }

        Material _bakeQuadDecalsRuntimeTransparentMaterial = null;
        public Material BakeQuadDecalsRuntimeTransparentMaterial
        {
            get
            {
                if (_bakeQuadDecalsRuntimeShader != null)
                {
                    if (_bakeQuadDecalsRuntimeTransparentMaterial == null || _bakeQuadDecalsRuntimeTransparentMaterial.shader != _bakeQuadDecalsRuntimeShader)
                    {
                        _bakeQuadDecalsRuntimeTransparentMaterial = new Material(_bakeQuadDecalsRuntimeShader);
                        _bakeQuadDecalsRuntimeTransparentMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        _bakeQuadDecalsRuntimeTransparentMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    }
                }
                return _bakeQuadDecalsRuntimeTransparentMaterial;
            }
        }

        Material _bakeSplineDecalsRuntimeOpaqueMaterial = null;
        public Material BakeSplineDecalsRuntimeOpaqueMaterial
        {
            get
            {
                if (_bakeSplineDecalsRuntimeShader != null)
                {
                    if (_bakeSplineDecalsRuntimeOpaqueMaterial == null || _bakeSplineDecalsRuntimeOpaqueMaterial.shader != _bakeSplineDecalsRuntimeShader)
                    {
                        _bakeSplineDecalsRuntimeOpaqueMaterial = new Material(_bakeSplineDecalsRuntimeShader);
                        _bakeSplineDecalsRuntimeOpaqueMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.One);
                        _bakeSplineDecalsRuntimeOpaqueMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.Zero);
                    }
                }
                return _bakeSplineDecalsRuntimeOpaqueMaterial;
            }
        }

        Material _bakeSplineDecalsRuntimeTransparentMaterial = null;
        public Material BakeSplineDecalsRuntimeTransparentMaterial
        {
            get
            {
                if (_bakeSplineDecalsRuntimeShader != null)
                {
                    if (_bakeSplineDecalsRuntimeTransparentMaterial == null || _bakeSplineDecalsRuntimeTransparentMaterial.shader != _bakeSplineDecalsRuntimeShader)
                    {
                        _bakeSplineDecalsRuntimeTransparentMaterial = new Material(_bakeSplineDecalsRuntimeShader);
                        _bakeSplineDecalsRuntimeTransparentMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        _bakeSplineDecalsRuntimeTransparentMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    }
                }
                return _bakeSplineDecalsRuntimeTransparentMaterial;
            }
        }
        
        Material _directDrawMeshDecalsOpaqueMaterial = null;
        public Material DirectDrawMeshDecalsOpaqueMaterial
        {
            get
            {
                if (_directDrawMeshDecalsShader != null)
                {
                    if (_directDrawMeshDecalsOpaqueMaterial == null || _directDrawMeshDecalsOpaqueMaterial.shader != _directDrawMeshDecalsShader)
                    {
                        _directDrawMeshDecalsOpaqueMaterial = new Material(_directDrawMeshDecalsShader);
                        _directDrawMeshDecalsOpaqueMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.One);
                        _directDrawMeshDecalsOpaqueMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.Zero);
                    }
                }
                return _directDrawMeshDecalsOpaqueMaterial;
            }
        }

        Material _directDrawMeshDecalsTransparentMaterial = null;
        public Material DirectDrawMeshDecalsTransparentMaterial
        {
            get
            {
                if (_directDrawMeshDecalsShader != null)
                {
                    if (_directDrawMeshDecalsTransparentMaterial == null || _directDrawMeshDecalsTransparentMaterial.shader != _directDrawMeshDecalsShader)
                    {
                        _directDrawMeshDecalsTransparentMaterial = new Material(_directDrawMeshDecalsShader);
                        _directDrawMeshDecalsTransparentMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        _directDrawMeshDecalsTransparentMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    }
                }
                return _directDrawMeshDecalsTransparentMaterial;
            }
        }

        Material _directDrawQuadDecalsOpaqueMaterial = null;
        public Material DirectDrawQuadDecalsOpaqueMaterial
        {
            get
            {
                if (_directDrawQuadDecalsShader != null)
                {
                    if (_directDrawQuadDecalsOpaqueMaterial == null || _directDrawQuadDecalsOpaqueMaterial.shader != _directDrawQuadDecalsShader)
                    {
                        _directDrawQuadDecalsOpaqueMaterial = new Material(_directDrawQuadDecalsShader);
                        _directDrawQuadDecalsOpaqueMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.One);
                        _directDrawQuadDecalsOpaqueMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.Zero);
                    }
                }
                return _directDrawQuadDecalsOpaqueMaterial;
            }
        }

        Material _directDrawQuadDecalsTransparentMaterial = null;
        public Material DirectDrawQuadDecalsTransparentMaterial
        {
            get
            {
                if (_directDrawQuadDecalsShader != null)
                {
                    if (_directDrawQuadDecalsTransparentMaterial == null || _directDrawQuadDecalsTransparentMaterial.shader != _directDrawQuadDecalsShader)
                    {
                        _directDrawQuadDecalsTransparentMaterial = new Material(_directDrawQuadDecalsShader);
                        _directDrawQuadDecalsTransparentMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        _directDrawQuadDecalsTransparentMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    }
                }
                return _directDrawQuadDecalsTransparentMaterial;
            }
        }

        Material _directDrawSplineDecalsOpaqueMaterial = null;
        public Material DirectDrawSplineDecalsOpaqueMaterial
        {
            get
            {
                if (_directDrawSplineDecalsShader != null)
                {
                    if (_directDrawSplineDecalsOpaqueMaterial == null || _directDrawSplineDecalsOpaqueMaterial.shader != _directDrawSplineDecalsShader)
                    {
                        _directDrawSplineDecalsOpaqueMaterial = new Material(_directDrawSplineDecalsShader);
                        _directDrawSplineDecalsOpaqueMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.One);
                        _directDrawSplineDecalsOpaqueMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.Zero);
                    }
                }
                return _directDrawSplineDecalsOpaqueMaterial;
            }
        }

        Material _directDrawSplineDecalsTransparentMaterial = null;
        public Material DirectDrawSplineDecalsTransparentMaterial
        {
            get
            {
                if (_directDrawSplineDecalsShader != null)
                {
                    if (_directDrawSplineDecalsTransparentMaterial == null || _directDrawSplineDecalsTransparentMaterial.shader != _directDrawSplineDecalsShader)
                    {
                        _directDrawSplineDecalsTransparentMaterial = new Material(_directDrawSplineDecalsShader);
                        _directDrawSplineDecalsTransparentMaterial.SetInt(SrcBlendProperty, (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
                        _directDrawSplineDecalsTransparentMaterial.SetInt(DstBlendProperty, (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                    }
                }
                return _directDrawSplineDecalsTransparentMaterial;
            }
        }
        
        NativeArray<PhysicsMaterialExtraInfosBlob> _physicsMaterialExtraInfosBlobArray;
        public NativeArray<PhysicsMaterialExtraInfosBlob> PhysicsMaterialExtraInfosBlobArray => _physicsMaterialExtraInfosBlobArray;

        [SerializeField]
        float _heightBlendMinMatAdditionalHeight = 0.5f;
        public float HeightBlendMinMatAdditionalHeight => _heightBlendMinMatAdditionalHeight;

        [SerializeField]
        float _heightBlendRatioToStartDecreaseAdditionalHeight = 0.8f;
        public float HeightBlendRatioToStartDecreaseAdditionalHeight => _heightBlendRatioToStartDecreaseAdditionalHeight;

        [SerializeField]
        float _heightBlendSmoothTransitionZoneThickness = 0.05f;
        public float HeightBlendSmoothTransitionZoneThickness => _heightBlendSmoothTransitionZoneThickness;

        public ComputeShader TerrainRVTComputeShader => _terrainRVTComputeShader;
        public ComputeShader TerrainNodesStreamingRequestsShader => _terrainNodesStreamingRequestsShader;

        #region "TOC data"

        public int TerrainWidthInTiles => ((TerrainBigFileRoot)TOC.Root).TerrainWidthInTiles;
        public int TerrainHeightInTiles => ((TerrainBigFileRoot)TOC.Root).TerrainHeightInTiles;
        public int TerrainXOriginInTiles => ((TerrainBigFileRoot)TOC.Root).TerrainXOriginInTiles;
        public int TerrainYOriginInTiles => ((TerrainBigFileRoot)TOC.Root).TerrainYOriginInTiles;
        public Vector2 TerrainWorldOffset => new Vector2((TerrainXOriginInTiles - 0.5f) * _tileSizeInMeters, (TerrainYOriginInTiles - 0.5f) * _tileSizeInMeters);

        #endregion 

        #region "properties"

        public bool Initialized => _initialized;
        public int LODCount
        {
            get
            {
                CheckInitialized();
                return _lodCount;
            }
            set => _lodCount = value;
        }
        public uint QuadTreeLOD0TilesCount => QuadTreeLOD0SideSize * QuadTreeLOD0SideSize;
        public int QuadTreeNodeCount {
            get
            {
                CheckInitialized();
                return _quadTreeNodeCount;
            }
            set => _quadTreeNodeCount = value;
        }
        public uint QuadTreeLOD0SideSize
        {
            get
            {
                CheckInitialized();
                return (uint)(1 << (_lodCount - 1));
            }
        }
        public float TileSizeInMeters => _tileSizeInMeters;
        public int TextureSideSize => _textureSideSize;

        [SerializeField]
        int _heightmapAdditionnalSize = 0;
        public int HeightmapAdditionnalSize => _heightmapAdditionnalSize;

        public TerrainBigFileQuadTreeNode[] NodesLinearDirectAccess
        {
            get
            {
                CheckInitialized();
                return _nodesLinearDirectAccess;
            }
        }

        public TerrainLoader TerrainLoader
        {
            get => _terrainLoader;
            set => _terrainLoader = value;
        }
        
        [SerializeField]
        TerrainMaterialsBigfile _detailMaterialBigFile;

        [SerializeField]
        TerrainMaterialsBigfile _decalMaterialBigFile;

        [SerializeField]
        TerrainMaterialAssetLibrary _detailMaterialAssetLibrary;

        [SerializeField]
        SplineDecalsLibrary _splineDecalsLibrary;

        [SerializeField]
        ProceduralPlacementConfiguration _proceduralPlacementConfiguration;

        [SerializeField]
        ClusterInstancingConfiguration _clusterSerializationConfiguration;

        public SplineDecalsLibrary SplineDecalsLibrary => _splineDecalsLibrary;
        public TerrainMaterialsBigfile DecalMaterialBigFile => _decalMaterialBigFile;
        public TerrainMaterialsBigfile DetailMaterialBigFile => _detailMaterialBigFile;

        private int _lodCount;
        private bool _initializing;
        private bool _initialized;
        private int _quadTreeNodeCount = 0;
        private TerrainBigFileQuadTreeNode[] _nodesLinearDirectAccess = null;

        private TerrainLoader _terrainLoader;

        #endregion

        private void CheckInitialized()
        {
        }

        #region BigFile

        public void OnEnable()
        {
            base.OnEnable();
            _lodCount = 0;
            _initializing = false;
            _initialized = false;
            _quadTreeNodeCount = 0;
            _nodesLinearDirectAccess = null;

            _terrainLoader = null;
        }
        public override BigFileTOC CreateTOCAndRoot()
        {
            base.CreateTOCAndRoot();

            BigFileTOC Toc = new BigFileTOC(this);
            Toc.Root = new TerrainBigFileRoot(this, 0, 0, 0, 0);
            return Toc;
        }

        public void Initialize(string rootDir)
        {
            _initializing = true;

            _detailMaterialAssetLibrary?.Reset();
            this.SetMaterialBigFiles();

            // Init TOC
            BigFileTOC Toc = this.CreateTOCAndRoot();

            if (DeserializeTOC(rootDir, Toc))
            {
                _nodesLinearDirectAccess = new TerrainBigFileQuadTreeNode[QuadTreeNodeCount];
                ((TerrainBigFileRoot)Toc.Root).QuadTreeRoot.FillLinearDirectAccessArray(_lodCount - 1, 0, 0);

                TOC = Toc;

                _initialized = true;
            }

            var cmd = new UnityEngine.Rendering.CommandBuffer();
            cmd.name = "Terrain Initialize";

            TrueSingleton<TerrainGlobals>.Instance.BindToShaders(cmd, this, null);

            UnityEngine.Graphics.ExecuteCommandBuffer(cmd);

            _initializing = false;

            if (_reflectionProbeTextureBigFile != null)
            {
                TextureCubeBigFile.Initialize(ref _reflectionProbeTextureBigFile, TrueSingleton<StreamingPreferencesSettings>.Instance.BigFileTypeToUse);
            }

            if (_decalTextureBigFile != null)
            {
                TextureBigFile.Initialize(ref _decalTextureBigFile, TrueSingleton<StreamingPreferencesSettings>.Instance.BigFileTypeToUse);
            }
        }

        public override void Unload()
        {
            if (_decalTextureBigFile != null)
            {
                TextureBigFile.Finalize(ref _decalTextureBigFile);
            }

            if (_reflectionProbeTextureBigFile != null)
            {
                TextureCubeBigFile.Finalize(ref _reflectionProbeTextureBigFile);
            }

            _lodCount = 0;
            _quadTreeNodeCount = 0;
            _nodesLinearDirectAccess = null;

            if (_physicsMaterialExtraInfosBlobArray.IsCreated)
            {
                _physicsMaterialExtraInfosBlobArray.Dispose();
            }

            _decalMaterialBigFile?.Unload();
            _detailMaterialBigFile?.Unload();

            base.Unload();

            _initialized = false;
        }

        private void SetMaterialBigFiles()
        {
            if (_decalMaterialBigFile != null)
            {
                _decalMaterialBigFile.Initialize(TerrainMaterialsBigfile.MaterialsType.Decal);
            }
            
            if (_detailMaterialBigFile != null && _detailMaterialAssetLibrary != null  )
            {
                _detailMaterialBigFile.Initialize(TerrainMaterialsBigfile.MaterialsType.Detail);
            }
        }

        #endregion
    }

    public class TerrainBigFileHelper
    {
        public static string GetFileName(string filePrefix, int lodLevel, int tileX, int tileY, string filePostfix, string extension, bool includeLODIndex)
        {
            string lod = includeLODIndex ? string.Format("_l{0}", lodLevel) : "";
            return string.Format("{0}{1}_{2:D4}_{3:D4}{4}.{5}", filePrefix, lod, tileX, tileY, filePostfix, extension);
        }

        public static void GetTileXYFromFileName(string filename, out int tileX, out int tileY)
        {
            string[] splittedStrings = filename.Split('_', '.');
            tileX = int.Parse(splittedStrings[1]);
            tileY = int.Parse(splittedStrings[2]);
        }

        // convert a world position to a relative quadtree local position (without inset in tile)
        public static Vector2 ConvertWorldPositionIntoQuadTreePosition(TerrainBigFile terrainBigFile, Vector3 worldPosition)
        {
            return new Vector2(worldPosition.x, worldPosition.z) - terrainBigFile.TerrainWorldOffset;
        }

        // convert a quadtree local position into tileXY at the finer lod resolution
        public static Vector2Int ComputeQuadTreeTileXYFromLocalPosition(TerrainBigFile terrainBigFile, Vector2 quadTreePosition)
        {
            return new Vector2Int
            {
                x = (int)(quadTreePosition.x / terrainBigFile.TileSizeInMeters),
                y = (int)(quadTreePosition.y / terrainBigFile.TileSizeInMeters)
            };
        }

        // positions at any lod level specified

        public static float3 ComputeTileCenterWorldPosition(TerrainBigFile terrainBigFile, int lodLevel, Vector2Int quadTreetileXY)
        {
            float tileSizeForCurrentLOD = terrainBigFile.TileSizeInMeters * (1 << lodLevel);
            return new float3(tileSizeForCurrentLOD * (quadTreetileXY.x + 0.5f) + terrainBigFile.TerrainWorldOffset.x,
                                                                            0f,
                                                                            tileSizeForCurrentLOD * (quadTreetileXY.y + 0.5f) + terrainBigFile.TerrainWorldOffset.y);
        }

        public static float3 ComputeTileCenterQuadTreePosition(TerrainBigFile terrainBigFile, int lodLevel, Vector2Int quadTreetileXY)
        {
            float tileSizeForCurrentLOD = terrainBigFile.TileSizeInMeters * (1 << lodLevel);
            return new float3(tileSizeForCurrentLOD * (quadTreetileXY.x + 0.5f),
                                                                            0f,
                                                                            tileSizeForCurrentLOD * (quadTreetileXY.y + 0.5f));
        }

        public static float3 ComputeTileBottomLeftWorldPosition(TerrainBigFile terrainBigFile, int lodLevel, Vector2Int quadTreetileXY)
        {
            float tileSizeForCurrentLOD = terrainBigFile.TileSizeInMeters * (1 << lodLevel);
            return new float3(tileSizeForCurrentLOD * quadTreetileXY.x + terrainBigFile.TerrainWorldOffset.x,
                                                                            0f, 
                                                                            tileSizeForCurrentLOD * quadTreetileXY.y + terrainBigFile.TerrainWorldOffset.y);
        }

        public static bool IsQuadTreeTileXYIsValid(TerrainBigFile terrainBigFile, Vector2Int quadTreetileXY)
        {
            TerrainBigFileRoot bigFileRoot = terrainBigFile.TOC.Root as TerrainBigFileRoot;
            if (quadTreetileXY.x >= 0 && quadTreetileXY.x < bigFileRoot.TerrainWidthInTiles &&
                quadTreetileXY.y >= 0 && quadTreetileXY.y < bigFileRoot.TerrainHeightInTiles)
            {
                return true;
            }
            return false;
        }

        // returns (0,0) if outside quad tree
        public static Vector2Int ComputeUserTileCoordinateFromWorldPosition(TerrainBigFile terrainBigFile, Vector3 worldPosition)
        {
            Vector2 quadTreePosition = ConvertWorldPositionIntoQuadTreePosition(terrainBigFile, worldPosition);
            Vector2Int quadTreetileXY = ComputeQuadTreeTileXYFromLocalPosition(terrainBigFile, quadTreePosition);

            quadTreetileXY.x += terrainBigFile.TerrainXOriginInTiles;
            quadTreetileXY.y += terrainBigFile.TerrainYOriginInTiles;

            return quadTreetileXY;
        }

        public static bool IsUserTileXYIsValid(TerrainBigFile terrainBigFile, Vector2Int tilePosition)
        {
            int minx = terrainBigFile.TerrainXOriginInTiles;
            int miny = terrainBigFile.TerrainYOriginInTiles;
            int maxx = minx + terrainBigFile.TerrainWidthInTiles - 1;
            int maxy = miny + terrainBigFile.TerrainHeightInTiles - 1;

            if (tilePosition.x < minx || tilePosition.x > maxx || tilePosition.y < miny || tilePosition.y > maxy )
            {
                return false;
            }
            return true;
        }

        public static Rect ComputeTileWorldRectFromUserTilePosition(TerrainBigFile terrainBigFile, Vector2Int tileUserPosition)
        {
            float sizeInMeters = terrainBigFile.TileSizeInMeters;
            float minx = sizeInMeters * ((tileUserPosition.x -0.5f) + (terrainBigFile.TerrainWidthInTiles * 0.5f)) + terrainBigFile.TerrainWorldOffset.x;
            float miny = sizeInMeters * ((tileUserPosition.y -0.5f) + (terrainBigFile.TerrainHeightInTiles * 0.5f)) + terrainBigFile.TerrainWorldOffset.y;

            return new Rect(minx, miny, sizeInMeters, sizeInMeters);
        }
    }
}
