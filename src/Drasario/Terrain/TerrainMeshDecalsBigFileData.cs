/*
 * Loads a terrain quadtree tile's cooked mesh decal block from a big file, turning each record
 * into a Unity Mesh and grouping the results by depth order. LoadCookedData takes one of two paths
 * over the same byte layout. When a file handle exists, it submits staged async reads (file
 * header, then each mesh's header, then its vertex and index payload) and yields until each batch
 * finishes. Otherwise it reads synchronously through a BinaryReader. Both paths fill one writable
 * MeshDataArray and apply it to all meshes at the end. UnLoadCookedData cancels pending reads and
 * destroys the meshes, and Unload runs it before the base unload.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Rendering;

using static Unity.Burst.Intrinsics.X86.Sse2;
using static Unity.Burst.Intrinsics.Arm.Neon;

using float2 = Unity.Mathematics.float2;
using float3 = Unity.Mathematics.float3;
using int2 = Unity.Mathematics.int2;
using int4 = Unity.Mathematics.int4;
using quaternion = Unity.Mathematics.quaternion;
using SysMath = System.Math;
using Math = Unity.Mathematics.math;

using Drasario.Streaming;
using Drasario.Streaming.BigFile;

namespace Drasario.Terrain
{
	public class TerrainMeshDecalsBigFileData : IBigFileData
	{
		/// <summary>
		/// One decal mesh plus the per-record header values that the loaders read just before its
		/// geometry.
		/// </summary>
		public struct MeshDecalData
		{
			public byte bitfield;				// bit0 : has vertex color
			public byte materialIndex;
			public byte depthOrder;
			/// <summary>
			/// The loaders always allocate a single entry, and only index 0 decides the vertex
			/// layout.
			/// </summary>
			public UVType[] uvChannelType;
			/// <summary>
			/// Holds world X/Z: the file stores x and y relative to the tile centre, and the
			/// loaders add the centre's x and z.
			/// </summary>
			public Rect worldBounding;
			public Mesh mesh;

			public void Init()
			{
				bitfield = 0;
				materialIndex = 0;
				depthOrder = 0;
				uvChannelType = null;
				// Spans -1e6 to +1e6 on both axes, so records older than version 4, which carry no
				// bounds, keep a rect covering any realistic position.
				worldBounding = new Rect(-1000000.0f, -1000000.0f, 2000000.0f, 2000000.0f);
				mesh = null;
			}
		}

		public enum MeshBits
		{
			HasVertexColor = 0x01
		}

		public enum UVType
		{
			FromData = 0,
			WorldCoordinates = 1,
			ColorFromWorldCoordinatesAndAlphaFromData = 2
		}

		/// <summary>
		/// The loaders branch only on version &gt;= 4, which adds the 16-byte bounds block to each
		/// mesh header.
		/// </summary>
		private const byte MESH_DECAL_COOKEDDATA_LATEST_VERSION = 4;
		/// <summary>
		/// Capacity passed to AsyncReadCommandBuffer.Create; the loader queues at most two commands
		/// before each Submit.
		/// </summary>
		public const int ASYNC_READ_MANAGER_MAX_COMMAND_COUNT = 6;

		/// <summary>
		/// Keyed by depthOrder; SortedDictionary enumerates keys in ascending order. It is null
		/// before loading and is set back to null by UnLoadCookedData.
		/// </summary>
		private SortedDictionary<byte, List<MeshDecalData>> _meshDecalsToRender = null;
		public SortedDictionary<byte, List<MeshDecalData>> MeshDecals => _meshDecalsToRender;


		public TerrainMeshDecalsBigFileData(IBigFileTreeNode owner)
			: base(owner)
		{
		}
		
		public override void Unload()
		{
			UnLoadCookedData();

			base.Unload();
		}

		public bool HasMeshes()
		{
			// False both before any load and when the cooked data declared zero meshes.
			return _meshDecalsToRender != null && _meshDecalsToRender.Count > 0;
		}

		public async Task LoadCookedData(CancellationToken loadCancellationToken)
		{
			TerrainBigFileQuadTreeNode quadTreeNode = (TerrainBigFileQuadTreeNode)_owner;
			// Computed once up front because every version 4+ bounds rect is offset by this
			// centre.
			float3 tileCenterWorldPosition = TerrainBigFileHelper.ComputeTileCenterWorldPosition((TerrainBigFile)quadTreeNode.Owner, quadTreeNode.LODLevel, new Vector2Int((int)quadTreeNode.QuadTreeTileX, (int)quadTreeNode.QuadTreeTileY));

			if (!loadCancellationToken.IsCancellationRequested)
			{
				FileHandle fileHandle = GetFileHandle();
				if (fileHandle != null)
				{
					// A closed handle is reopened here, so a handle closed since the last load can
					// be reused.
					if (fileHandle.asyncHandle.IsClosed())
					{
						fileHandle.asyncHandle = AsyncFileHandle.ScheduleOpenFile(fileHandle.filePath, DrasarioAsyncReadManager.ThreadIndex.AutoAssign);
					}

					if (!fileHandle.asyncHandle.HasFailed())
					{
						// byteOffset is the read cursor: the file header is 1 version byte
						// followed by a 4-byte mesh count, and every later command advances it by
						// the bytes requested.
						long byteOffset = ((BigFileMonolithicAccess)_bigFileDataStorageAccess).OffsetInFile;
						int dataSize = (int)((IBigFileDataStorageAccess)((BigFileMonolithicAccess)_bigFileDataStorageAccess)).GetDataSize();

						_readCmdBuffer = AsyncReadCommandBuffer.Create(ASYNC_READ_MANAGER_MAX_COMMAND_COUNT);
						// Persistent allocations, because these buffers must survive the awaits
						// below while the async reads write into them.
						NativeArray<byte> nbVersion = new NativeArray<byte>(1, Allocator.Persistent);
						NativeArray<int> meshCount = new NativeArray<int>(1, Allocator.Persistent);

						unsafe
						{
							_readCmdBuffer.AddCommand((byte*)nbVersion.GetUnsafePtr(), byteOffset, 1);
							byteOffset += 1;
							_readCmdBuffer.AddCommand((byte*)meshCount.GetUnsafePtr(), byteOffset, 4);
							byteOffset += 4;
						}

						_readCmdBuffer.Submit(fileHandle.asyncHandle);

						// Polls completion cooperatively; the target arrays must not be read until
						// the batch is done.
						while (!IsLoadingComplete())
						{
							await Task.Yield();
						}

						if (!loadCancellationToken.IsCancellationRequested)
						{
							_readCmdBuffer.Clear();
							byte version = nbVersion[0];
							int nbMesh = meshCount[0];
							// A scratch buffer reused for each mesh header and then for its
							// payload. It starts at 128000 bytes and is replaced only when a
							// payload is larger.
							NativeArray<byte> lBits = new NativeArray<byte>(128000, Allocator.Persistent);
							// After each header read, [0] is the vertex count and [1] the triangle
							// count.
							NativeArray<uint> meshInfos = new NativeArray<uint>(2, Allocator.Persistent);

							_meshDecalsToRender = new SortedDictionary<byte, List<MeshDecalData>>();
							// One writable MeshData slot per mesh, indexed by meshIndex.
							Mesh.MeshDataArray meshDataArray = Mesh.AllocateWritableMeshData(nbMesh);
							Mesh[] meshes = new Mesh[nbMesh];

							for (int meshIndex = 0; meshIndex < nbMesh; meshIndex++)
							{
								MeshDecalData mdData = new MeshDecalData();
								mdData.Init();

								unsafe
								{
									// Version 4+ headers are 4 flag bytes plus four floats of
									// bounds (20 bytes); older headers are just the 4 flag bytes.
									// The 8 bytes of counts follow in both cases.
									if (version >= 4)
									{
										_readCmdBuffer.AddCommand((byte*)lBits.GetUnsafePtr(), byteOffset, 4 + 16);
										byteOffset += 4 + 16;
									}
									else
									{
										_readCmdBuffer.AddCommand((byte*)lBits.GetUnsafePtr(), byteOffset, 4);
										byteOffset += 4;
									}
									_readCmdBuffer.AddCommand((byte*)meshInfos.GetUnsafePtr(), byteOffset, 8);
									byteOffset += 8;
								}

								_readCmdBuffer.Submit(fileHandle.asyncHandle);

								while (!IsLoadingComplete())
								{
									await Task.Yield();
								}

								_readCmdBuffer.Clear();

								// On cancellation every native allocation is released, including
								// the not-yet-applied mesh data array, before signalling the end
								// of loading.
								if (loadCancellationToken.IsCancellationRequested)
								{
									nbVersion.Dispose();
									meshCount.Dispose();
									meshInfos.Dispose();
									lBits.Dispose();
									meshDataArray.Dispose();

									EndLoading();
									return;
								}

								mdData.bitfield = lBits[0];
								mdData.materialIndex = lBits[1];
								mdData.depthOrder = lBits[2];
								mdData.uvChannelType = new UVType[1];
								mdData.uvChannelType[0] = (UVType)lBits[3];
								if (version >= 4)
								{
									unsafe
									{
										// The bounds floats start right after the 4 flag bytes, in
										// the order x, y, width, height.
										float* p = (float*)((byte*)lBits.GetUnsafePtr() + 4);
										mdData.worldBounding.x = *p++ + tileCenterWorldPosition.x;
										mdData.worldBounding.y = *p++ + tileCenterWorldPosition.z;
										mdData.worldBounding.width = *p++;
										mdData.worldBounding.height = *p++;
									}
								}
								// Per-vertex stride: 8 bytes of two Float32 position values, plus
								// 12 when UVs are stored (Float16x4 tangent = 8, Float16x2
								// texcoord = 4), plus 4 for UNorm8 color. For example, FromData
								// with vertex color gives 24 bytes; 100 vertices make 2400, and 50
								// triangles add 150 indices × 4 = 600, for 3000 in total.
								int byteCount = 8;
								byteCount += (mdData.uvChannelType[0] == UVType.FromData || mdData.uvChannelType[0] == UVType.ColorFromWorldCoordinatesAndAlphaFromData) ? 12 : 0;
								byteCount += (mdData.bitfield & 0x01) != 0 ? 4 : 0;
								byteCount *= (int)meshInfos[0];

								int vertexByteCount = byteCount;
								int triangleCount = (int)meshInfos[1] * 3;
								byteCount += triangleCount * 4;

								// The old contents have already been consumed, so the buffer is
								// discarded rather than copied when it grows.
								if (lBits.Length < byteCount)
								{
									lBits.Dispose();
									lBits = new NativeArray<byte>(byteCount, Allocator.Persistent);
								}
								unsafe
								{
									_readCmdBuffer.AddCommand((byte*)lBits.GetUnsafePtr(), byteOffset, byteCount);
								}
								byteOffset += byteCount;

								_readCmdBuffer.Submit(fileHandle.asyncHandle);

								while (!IsLoadingComplete())
								{
									await Task.Yield();
								}

								_readCmdBuffer.Clear();

								if (loadCancellationToken.IsCancellationRequested)
								{
									nbVersion.Dispose();
									meshCount.Dispose();
									meshInfos.Dispose();
									lBits.Dispose();
									meshDataArray.Dispose();
									
									EndLoading();
									return;
								}

								Mesh.MeshData meshData = meshDataArray[meshIndex];

								// The attribute count must match the stride above: position
								// always, tangent and texcoord as a pair, and color when bit 0 is
								// set.
								int nbVertexAttributes = 1;
								if (mdData.uvChannelType[0] == UVType.FromData || mdData.uvChannelType[0] == UVType.ColorFromWorldCoordinatesAndAlphaFromData)
								{
									nbVertexAttributes += 2;
								}
								if ((mdData.bitfield & 0x01) != 0)
								{
									nbVertexAttributes++;
								}
								NativeArray<VertexAttributeDescriptor> layout = new NativeArray<VertexAttributeDescriptor>(nbVertexAttributes, Allocator.Temp);
								int layoutDescriptorIndex = 0;
								// Descriptor order sets the interleaved byte order in stream 0
								// (position, tangent, color, texcoord), which must match the
								// per-vertex order in the file, because the data is copied raw.
								layout[layoutDescriptorIndex++] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 2);
								if (mdData.uvChannelType[0] == UVType.FromData || mdData.uvChannelType[0] == UVType.ColorFromWorldCoordinatesAndAlphaFromData)
								{
									layout[layoutDescriptorIndex++] = new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float16, 4);
								}
								if ((mdData.bitfield & 0x01) != 0)
								{
									layout[layoutDescriptorIndex++] = new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4);
								}
								if (mdData.uvChannelType[0] == UVType.FromData || mdData.uvChannelType[0] == UVType.ColorFromWorldCoordinatesAndAlphaFromData)
								{
									layout[layoutDescriptorIndex++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float16, 2);
								}
								meshData.SetVertexBufferParams((int)meshInfos[0], layout);
								meshData.SetIndexBufferParams(triangleCount, IndexFormat.UInt32);
								unsafe
								{
									// Vertex bytes are copied as-is, and the index block follows
									// immediately after them in the same buffer.
									UnsafeUtility.MemCpy(meshData.GetVertexData<byte>().GetUnsafePtr(), (byte*)lBits.GetUnsafePtr(), vertexByteCount);
									byte* pData = (byte*)lBits.GetUnsafePtr() + vertexByteCount;
									UnsafeUtility.MemCpy(meshData.GetIndexData<uint>().GetUnsafePtr(), pData, triangleCount * 4);
								}
								meshData.subMeshCount = 1;
								// Index validation and bounds recalculation are skipped, so the
								// mesh bounds are not derived from the vertices here.
								meshData.SetSubMesh(0, new SubMeshDescriptor(0, triangleCount), MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);

								// Created empty; its geometry is attached from meshDataArray when
								// ApplyAndDisposeWritableMeshData runs after the loop.
								mdData.mesh = new Mesh();
								meshes[meshIndex] = mdData.mesh;

								layout.Dispose();

								// MeshDecalData is a struct, so a copy is stored; the mesh must be
								// assigned before this call for the stored copy to reference it.
								AddToMeshDecalsToRender(mdData);

								mdData = new MeshDecalData();
							}
							// This call also disposes meshDataArray, which is why it is not in the
							// disposal list that follows.
							Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, meshes, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
							for (int i = 0; i < meshes.Length; i++)
							{
								// Passing true makes each mesh no longer readable, releasing its
								// CPU-side copy after the GPU upload.
								meshes[i].UploadMeshData(true);
							}
							meshes = null;

							nbVersion.Dispose();
							meshCount.Dispose();
							meshInfos.Dispose();
							lBits.Dispose();

							EndLoading();
						}
						else
						{
							// Cancellation after the file header: only the two header arrays have
							// been allocated at this point.
							meshCount.Dispose();
							nbVersion.Dispose();
							EndLoading();
						}
					}
				}
				else
				{
					// Synchronous path that reads the same layout field by field from a
					// BinaryReader.
					BinaryReader fileReader = BigFileStartReadAccess();
					if (fileReader != null)
					{
						if (loadCancellationToken.IsCancellationRequested)
						{
							BigFileStopReadAccess();
							return;
						}

						byte version = fileReader.ReadByte();

						int nbMesh = fileReader.ReadInt32();

						_meshDecalsToRender = new SortedDictionary<byte, List<MeshDecalData>>();
						Mesh.MeshDataArray meshDataArray = Mesh.AllocateWritableMeshData(nbMesh);
						Mesh[] meshes = new Mesh[nbMesh];

						for (int meshIndex = 0; meshIndex < nbMesh; meshIndex++)
						{
							MeshDecalData mdData = new MeshDecalData();
							mdData.Init();

							mdData.bitfield = fileReader.ReadByte();
							mdData.materialIndex = fileReader.ReadByte();
							mdData.depthOrder = fileReader.ReadByte();
							mdData.uvChannelType = new UVType[1] { (UVType)fileReader.ReadByte() };
							if (version >= 4)
							{
								mdData.worldBounding.x = fileReader.ReadSingle() + tileCenterWorldPosition.x;
								mdData.worldBounding.y = fileReader.ReadSingle() + tileCenterWorldPosition.z;
								mdData.worldBounding.width = fileReader.ReadSingle();
								mdData.worldBounding.height = fileReader.ReadSingle();
							}

							Mesh.MeshData meshData = meshDataArray[meshIndex];

							int nbVertexAttributes = 1;
							if (mdData.uvChannelType[0] == UVType.FromData || mdData.uvChannelType[0] == UVType.ColorFromWorldCoordinatesAndAlphaFromData)
							{
								nbVertexAttributes += 2;
							}
							if ((mdData.bitfield & 0x01) != 0)
							{
								nbVertexAttributes++;
							}
							NativeArray<VertexAttributeDescriptor> layout = new NativeArray<VertexAttributeDescriptor>(nbVertexAttributes, Allocator.Temp);
							int layoutDescriptorIndex = 0;
							layout[layoutDescriptorIndex++] = new VertexAttributeDescriptor(VertexAttribute.Position, VertexAttributeFormat.Float32, 2);
							if (mdData.uvChannelType[0] == UVType.FromData || mdData.uvChannelType[0] == UVType.ColorFromWorldCoordinatesAndAlphaFromData)
							{
								layout[layoutDescriptorIndex++] = new VertexAttributeDescriptor(VertexAttribute.Tangent, VertexAttributeFormat.Float16, 4);
							}
							if ((mdData.bitfield & 0x01) != 0)
							{
								layout[layoutDescriptorIndex++] = new VertexAttributeDescriptor(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4);
							}
							if (mdData.uvChannelType[0] == UVType.FromData || mdData.uvChannelType[0] == UVType.ColorFromWorldCoordinatesAndAlphaFromData)
							{
								layout[layoutDescriptorIndex++] = new VertexAttributeDescriptor(VertexAttribute.TexCoord0, VertexAttributeFormat.Float16, 2);
							}
							uint nbVertex = fileReader.ReadUInt32();
							// The file stores a triangle count, which is multiplied by three to
							// get the index count.
							int nbIndex = (int)fileReader.ReadUInt32() * 3;
							meshData.SetVertexBufferParams((int)nbVertex, layout);
							meshData.SetIndexBufferParams(nbIndex, IndexFormat.UInt32);

							int vertexByteCount = 8;
							vertexByteCount += (mdData.uvChannelType[0] == UVType.FromData || mdData.uvChannelType[0] == UVType.ColorFromWorldCoordinatesAndAlphaFromData) ? 12 : 0;
							vertexByteCount += (mdData.bitfield & 0x01) != 0 ? 4 : 0;
							vertexByteCount *= (int)nbVertex;
							int byteCount = vertexByteCount;
							byteCount += nbIndex * 4;
							// Uses the same stride rule as the async path, read into a managed
							// buffer sized for this mesh's vertices and indices.
							byte[] buffer = new byte[byteCount];
							fileReader.Read(buffer, 0, byteCount);
							unsafe
							{
								fixed (byte* ptr = buffer)
								{
									UnsafeUtility.MemCpy(meshData.GetVertexData<byte>().GetUnsafePtr(), (void*)ptr, vertexByteCount);
									byte* pData = ptr + vertexByteCount;
									UnsafeUtility.MemCpy(meshData.GetIndexData<uint>().GetUnsafePtr(), (void*)pData, nbIndex * 4);
								}
							}
							meshData.subMeshCount = 1;
							meshData.SetSubMesh(0, new SubMeshDescriptor(0, nbIndex), MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);

							mdData.mesh = new Mesh();
							meshes[meshIndex] = mdData.mesh;

							layout.Dispose();

							AddToMeshDecalsToRender(mdData);
						}
						// Unlike the async path, UploadMeshData is not called, so these meshes
						// stay CPU-readable.
						Mesh.ApplyAndDisposeWritableMeshData(meshDataArray, meshes, MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
						meshes = null;

						BigFileStopReadAccess();
					}
				}
			}
			else
			{
				// A load cancelled before it starts only releases the big file read access.
				BigFileStopReadAccess();
			}
		}

		public void UnLoadCookedData()
		{
			unsafe
			{
				// Incomplete commands are cancelled before the buffer is disposed, so no read is
				// left writing into freed memory.
				if (_readCmdBuffer.IsValid())
				{
					if (!_readCmdBuffer.IsComplete())
					{
						_readCmdBuffer.Cancel();
					}
					_readCmdBuffer.Clear();
					_readCmdBuffer.Dispose();
				}
			}

			if (_meshDecalsToRender != null)
			{
				foreach (List<MeshDecalData> decalList in _meshDecalsToRender.Values)
				{
					foreach (MeshDecalData mdData in decalList)
					{
						// Each decal owns its Mesh, so each one is destroyed here.
						MonoBehaviour.DestroyImmediate(mdData.mesh);
					}
					decalList.Clear();
				}
				_meshDecalsToRender.Clear();
				_meshDecalsToRender = null;
			}
		}

		private byte GetCookedDataSerializedLatestVersion()
		{
			return MESH_DECAL_COOKEDDATA_LATEST_VERSION;
		}

		private void AddToMeshDecalsToRender(in MeshDecalData meshData)
		{
			List<MeshDecalData> decalsOfDepth = null;
			// TryGetValue leaves the list null for a new depth, which triggers creating and
			// registering one.
			_meshDecalsToRender.TryGetValue(meshData.depthOrder, out decalsOfDepth);
			if (decalsOfDepth == null)
			{
				decalsOfDepth = new List<MeshDecalData>();
				_meshDecalsToRender.Add(meshData.depthOrder, decalsOfDepth);
			}
			// Appends in file order, so decals with the same depth keep their cooked order.
			decalsOfDepth.Add(meshData);
		}
	}
}
