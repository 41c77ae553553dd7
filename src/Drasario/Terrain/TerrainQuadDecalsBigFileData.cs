using Drasario;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Graphics;
using Drasario.Serialization;
using Drasario.Streaming;
using Drasario.Streaming.BigFile;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;
using UnityEngine;
#if UNITY_EDITOR
using UnityEditor;
#endif

namespace Drasario.Terrain
{
    public class TerrainQuadDecalsBigFileData : IBigFileData
    {
        //---------- cook data classes
        public const byte QUADDECALS_COOK_INPUT_DATA_LATEST_VERSION = 0;
        private const byte QUADDECALS_COOK_OUTPUT_DATA_LATEST_VERSION = 0;
        public const int ASYNC_READ_MANAGER_MAX_COMMAND_COUNT = 3;

        public class QuadDecalsData : ISerializable
        {
            public List<QuadDecalCPUData> QuadDecalCPUData
            {
                get { return _quadDecalCPUData; }
            }
            public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
            {
                serializer.SerializeObjects(ref _quadDecalCPUData, nameof(QuadDecals), QUADDECALS_COOK_INPUT_DATA_LATEST_VERSION);
            }
            private List<QuadDecalCPUData> _quadDecalCPUData = new List<QuadDecalCPUData>();
        }
        //---------- cook data final classes
        public struct QuadDecalGPUData
        {
            public float2 uvBottomLeft;
            public float2 uvTopRight;
            public float4x4 transformVertex;
            public float3x3 transformNormal;
            public uint zOrderAndMaterialIndex;

            public byte ZOrder()
            {
                return (byte)(zOrderAndMaterialIndex >> 8);
            }

            public static readonly int Stride = Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<QuadDecalGPUData>();
        }

        //---------- cook data structures
        public struct QuadDecalCPUData : ISerializable
        {
            public struct QuadDecalData
            {
                public Vector2 posXZ;
                public Vector2 scaleXZ;
                public Vector2 uvBottomLeft;
                public Vector2 uvTopRight;
                public float rotY;
                public byte materialIndex;
                public byte depthOrder;

                public static int Stride = Unity.Collections.LowLevel.Unsafe.UnsafeUtility.SizeOf<QuadDecalData>();
            }

            public QuadDecalData Data;

            public void ToGPUData(out QuadDecalGPUData gpuData)
            {
                gpuData.zOrderAndMaterialIndex = (uint)Data.depthOrder << 8 | Data.materialIndex;
                gpuData.uvBottomLeft = Data.uvBottomLeft;
                gpuData.uvTopRight = Data.uvTopRight;

                Matrix4x4 rotationMatrix = Matrix4x4.TRS(new Vector3(Data.posXZ.x, 0, Data.posXZ.y), Quaternion.Euler(0, Data.rotY, 0), new Vector3(Data.scaleXZ.x, 1.0f, Data.scaleXZ.y));
                gpuData.transformVertex = rotationMatrix;
                gpuData.transformNormal = float3x3.Euler(0, 0, Data.rotY * Mathf.Deg2Rad, math.RotationOrder.ZXY);
            }

            public void LoadCookOutputData(BinaryReader binaryReader)
            {
                Data.posXZ.x = binaryReader.ReadSingle();
                Data.posXZ.y = binaryReader.ReadSingle();
                Data.scaleXZ.x = binaryReader.ReadSingle();
                Data.scaleXZ.y = binaryReader.ReadSingle();
                Data.uvBottomLeft.x = binaryReader.ReadSingle();
                Data.uvBottomLeft.y = binaryReader.ReadSingle();
                Data.uvTopRight.x = binaryReader.ReadSingle();
                Data.uvTopRight.y = binaryReader.ReadSingle();
                Data.rotY = binaryReader.ReadSingle();
                Data.materialIndex = binaryReader.ReadByte();
                Data.depthOrder = binaryReader.ReadByte();
                binaryReader.ReadUInt16(); // alignment
            }
            public void Serialize(ISerializer serializer, byte parentDataVersion = 0)
            {
            }

        }

        private static Mesh _quadMesh;
        private static Mesh _quadMeshOverTesselated;
        public Mesh QuadMeshOverTesselated
        {
            get
            {
                if (_quadMeshOverTesselated == null)
                {
                    InitCommonData();
                }

                return _quadMeshOverTesselated;
            }
        }

        public Mesh QuadMesh
        {
            get
            {
                if (_quadMesh == null)
                {
                    InitCommonData();
                }

                return _quadMesh;
            }
        }
        
        public class QuadDecalsToRender
        {
            ~QuadDecalsToRender()
            {
            }

            public List<QuadDecalGPUData> QuadDecalsList
            {
                get
                {
                    return _quadDecalsList;
                }
            }

            private List<QuadDecalGPUData> _quadDecalsList = new List<QuadDecalGPUData>();

            private GraphicsBuffer _quadDecalsGPUBuffer = null;
            public GraphicsBuffer QuadDecalsGPUBuffer
            {
                get
                {
                    if (_quadDecalsGPUBuffer == null)
                    {
                        _quadDecalsGPUBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, _quadDecalsList.Count, QuadDecalGPUData.Stride);
                        _quadDecalsGPUBuffer.name = "_quadDecalsGPUBuffer";
                        _quadDecalsGPUBuffer.SetData(_quadDecalsList);
                    }

                    return _quadDecalsGPUBuffer;
                }
            }

            public void ReleaseGPUBuffer()
            {
                if (_quadDecalsGPUBuffer != null)
                {
                    _quadDecalsGPUBuffer.Release();
                    _quadDecalsGPUBuffer = null;
                }
            }

            public int QuadsCount
            {
                get
                {
                    if (_quadDecalsList == null)
                    {
                        return 0;
                    }

                    return _quadDecalsList.Count;
                }
            }

            public bool HasQuads()
            {
                return _quadDecalsList != null && _quadDecalsList.Count > 0;
            }

            public byte ZOrder()
            {
                if (!HasQuads())
                {
                    return 0;
                }

                return _quadDecalsList[0].ZOrder();
            }

            public Rect worldBounding;

            public void UpdateWorldBounding(in float2 wsTileCenter)
            {
                float2 localMin = new float2(float.MaxValue, float.MaxValue);
                float2 localMax = new float2(float.MinValue, float.MinValue);

                float4 vertexLocalPosition = new float4(0,0,0,1);

                for (int quadIndex = 0; quadIndex < QuadsCount; ++quadIndex)
                {
                    for (int vertexId = 0; vertexId < 4; ++vertexId)
                    {
                        vertexLocalPosition.x = vertexId < 2 ? -1.0f : 1.0f;
                        vertexLocalPosition.z = vertexId % 2 == 0 ? -1.0f : 1.0f;
                        float2 vertexWorldPos = math.mul(_quadDecalsList[quadIndex].transformVertex, vertexLocalPosition).xz;
                        localMin = math.min(localMin, vertexWorldPos);
                        localMax = math.max(localMax, vertexWorldPos);
                    }
                }

                float2 worldPos = localMin;
                float2 size = localMax- localMin;
                worldBounding = new Rect(new Vector2(worldPos.x + wsTileCenter.x, worldPos.y + wsTileCenter.y), new Vector2(size.x, size.y));
            }
        }

        //---------- end cook data structures
        public SortedDictionary<byte, QuadDecalsToRender> QuadDecals
        {
            get
            {
                return _quadDecalsToRender;
            }
        }
        private SortedDictionary<byte, QuadDecalsToRender> _quadDecalsToRender = new SortedDictionary<byte, QuadDecalsToRender>();
        
        //---------- Begin cook data loading
        public TerrainQuadDecalsBigFileData(IBigFileTreeNode owner) : base(owner)
        {

        }
        
        public override void Unload()
        {
            UnLoadCookedData();
            base.Unload();
        }

        //---------- async loading of file
        // all loading are parented by the quad tree node
        public async Task LoadCookedData(CancellationToken loadCancellationToken)
        {
            FileHandle fileHandle = GetFileHandle();
            if (fileHandle != null)
            {
                if (fileHandle.asyncHandle.IsClosed())
                {
                    fileHandle.asyncHandle = AsyncFileHandle.ScheduleOpenFile(fileHandle.filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
                }

                if (!fileHandle.asyncHandle.HasFailed())
                {
                    // read intermediate data
                    {
                        TerrainBigFile terrainRootNode = (TerrainBigFile)_owner.Owner;

                        long dataOffset = ((BigFileMonolithicAccess)_bigFileDataStorageAccess).OffsetInFile;
                        long dataSize = ((IBigFileDataStorageAccess)((BigFileMonolithicAccess)_bigFileDataStorageAccess)).GetDataSize();

                        _readCmdBuffer = AsyncReadCommandBuffer.Create(ASYNC_READ_MANAGER_MAX_COMMAND_COUNT);

                        NativeArray<int> nbQuadDecals = new NativeArray<int>(1, Allocator.Persistent);
                        dataOffset += sizeof(byte); // skip version
                        unsafe { _readCmdBuffer.AddCommand(NativeArrayUnsafeUtility.GetUnsafePtr(nbQuadDecals), dataOffset, (long)sizeof(int)); }
                        dataOffset += sizeof(int);

                        _readCmdBuffer.Submit(fileHandle.asyncHandle);

                        while (!this.IsLoadingComplete())
                        {
                            await Task.Yield(); // returns a ConfiguredTaskAwaitable
                        }

                        _readCmdBuffer.Clear();
                        if (loadCancellationToken.IsCancellationRequested)
                        {
                            nbQuadDecals.Dispose();
                            EndLoading();
                            return;
                        }


                        ClearQuadDecalToRender();

                        QuadDecalCPUData quadData = new QuadDecalCPUData();

                        NativeArray<QuadDecalCPUData.QuadDecalData> nativeCPUData = new NativeArray<QuadDecalCPUData.QuadDecalData>(1, Allocator.Persistent);
                        
                        for (int quadI = 0; quadI < nbQuadDecals[0]; ++quadI)
                        {
                            unsafe { _readCmdBuffer.AddCommand(NativeArrayUnsafeUtility.GetUnsafePtr(nativeCPUData), dataOffset, QuadDecalCPUData.QuadDecalData.Stride); }
                            dataOffset += QuadDecalCPUData.QuadDecalData.Stride;
                            _readCmdBuffer.Submit(fileHandle.asyncHandle);

                            while (!this.IsLoadingComplete())
                            {
                                await Task.Yield(); // returns a ConfiguredTaskAwaitable                                
                            }

                            _readCmdBuffer.Clear();
                            if (loadCancellationToken.IsCancellationRequested)
                            {
                                nativeCPUData.Dispose();
                                nbQuadDecals.Dispose();
                                EndLoading();
                                return;
                            }
                            
                            quadData.Data = nativeCPUData[0];
                            
                            if (float.IsNaN(quadData.Data.rotY))
                            {
                                IDrasarioLogger.LogError<TerrainTags>(this.GetType().Name, $"Quad decal with rotY == Nan loaded int bigfile: {terrainRootNode.name} at index: {quadI}");
                            }
                            else
                            {
                                QuadDecalGPUData quadGPUData = new QuadDecalGPUData();
                                quadData.ToGPUData(out quadGPUData);
                                AddToQuadDecalsToRender(quadGPUData);
                            }
                        }

                        ComputeBouding();

                        nbQuadDecals.Dispose();
                        nativeCPUData.Dispose();

                        EndLoading();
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

                    TerrainBigFile terrainRootNode = (TerrainBigFile)_owner.Owner;

                    byte version = binaryReader.ReadByte();
                    int nbQuadDecals = binaryReader.ReadInt32();

                    ClearQuadDecalToRender();

                    QuadDecalCPUData quadData = new QuadDecalCPUData();
                    
                    for (int quadI = 0; quadI < nbQuadDecals; ++quadI)
                    {
                        quadData.LoadCookOutputData(binaryReader);
                        
                        if (float.IsNaN(quadData.Data.rotY))
                        {
                            IDrasarioLogger.LogError<TerrainTags>(this.GetType().Name, $"Quad decal with rotY == NaN loaded int bigfile: {terrainRootNode.name} at index: {quadI}");
                        }
                        else
                        {
                            QuadDecalGPUData quadGPUData = new QuadDecalGPUData();
                            quadData.ToGPUData(out quadGPUData);
                            AddToQuadDecalsToRender(in quadGPUData);
                        }
                    }

                    ComputeBouding();
                    BigFileStopReadAccess();
                }
            }
        }

        public unsafe void UnLoadCookedData()
        {
            fixed (AsyncReadCommandBuffer* readCmdBuffer = &_readCmdBuffer)
            {
                if (readCmdBuffer->IsValid())
                {
                    if (!readCmdBuffer->IsComplete())
                    {
                        readCmdBuffer->Cancel();
                    }

                    readCmdBuffer->Clear();
                    readCmdBuffer->Dispose();
                }
            }

            ClearQuadDecalToRender();
        }

        //---------- end cook data loading

        //---------- Begin cook data adding
        private void InitCommonData()
        {
            _quadMeshOverTesselated = GraphicsHelper.BuildQuadMesh(8, true, false, 1, 1, true);
            _quadMesh = GraphicsHelper.BuildQuadMesh(1, true, false, 1, 1, true);

        }

        private void AddToQuadDecalsToRender(in QuadDecalGPUData quadGPUData)
        {
            QuadDecalsToRender quadDecalsToRender = null;
            if (!_quadDecalsToRender.TryGetValue(quadGPUData.ZOrder(), out quadDecalsToRender))
            {
                quadDecalsToRender = new QuadDecalsToRender();
                _quadDecalsToRender.Add(quadGPUData.ZOrder(), quadDecalsToRender);
            }

            quadDecalsToRender.QuadDecalsList.Add(quadGPUData);
        }

        private void ComputeBouding()
        {
            TerrainBigFileQuadTreeNode node = (TerrainBigFileQuadTreeNode)_owner;

            float2 wsTileCenter = TerrainBigFileHelper.ComputeTileCenterWorldPosition((TerrainBigFile)node.Owner, node.LODLevel, new Vector2Int((int)node.QuadTreeTileX, (int)node.QuadTreeTileY)).xz;

            foreach (var quadDecalToRender in _quadDecalsToRender.Values)
            {
                quadDecalToRender.UpdateWorldBounding(wsTileCenter);
            }
        }

        private void ClearQuadDecalToRender()
        {
            foreach (var quadDecalToRender in _quadDecalsToRender.Values)
            {
                quadDecalToRender.ReleaseGPUBuffer();
            }

            _quadDecalsToRender.Clear();
        }
    }
}
