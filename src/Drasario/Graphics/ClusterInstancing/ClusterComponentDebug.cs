/*
 * Creates, binds and releases the debug GPU resources for cluster instancing, and turns the
 * engine's state into rich-text statistics reports. Create makes a one-uint counter buffer, an
 * indexed indirect-args buffer and a cube mesh for drawing cluster bounds, and a per-view result
 * buffer with its compute kernel. It then binds the buffers globally and turns on the debug
 * keyword; Dispose undoes all of this. ComputeCullingViewResult queues the kernel that fills one
 * slot of the per-view buffer. GenerateCullingStats copies that buffer and the counter back into
 * CPU arrays before it builds its text. Each Generate*Stats method returns an empty string unless
 * this class and ClusterInstancing are both valid and the type is not None.
 */
using System;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
    public static class ClusterComponentDebug
	{
        /// <summary>
        /// None turns a report off. Only the culling, cluster and texture reports pass Full on as a
        /// flag; the mesh and raytracing reports look the same for Light and Full.
        /// </summary>
        public enum StatsType
		{
			None,
			Light,
			Full,
		}

        // Arbitrary large enough value in order to minimize dynamic resizing
        public const int MaxViewPerCulling = 128;

		/// <summary>
		/// A single uint that Create sets to zero and binds globally. Its value is read back into
		/// maxTransientClusterCount.
		/// </summary>
		static GraphicsBuffer debugMaxTransientClusterCount = null;
		/// <summary>
		/// Holds one set of five uints in the IndirectDrawIndexedArgs layout. Create sets
		/// instanceCount to 0, so a draw from this buffer draws no cubes until the count is written
		/// on the GPU.
		/// </summary>
		public static GraphicsBuffer DebugClusterAABBIndirectDrawArgs = null;
		public static Mesh ClusterAABBMesh = null;
		/// <summary>
		/// The field initializer only gives a default struct with no kernel or buffer, so IsValid
		/// stays false until Create replaces it.
		/// </summary>
		static ClusterCullingDebugCompute compute = new ClusterCullingDebugCompute();
		/// <summary>
		/// CPU copies of GPU buffers, filled by GetData. Each must match its buffer's element
		/// count.
		/// </summary>
		public static int[] maxTransientClusterCount = null;
		public static int2[] cullingViewResults = null;
		/// <summary>
		/// Create enables this keyword and Dispose disables it, so shaders pick their debug
		/// variants only while the resources exist.
		/// </summary>
		private static GlobalKeyword ClusterDebugMode = GlobalKeyword.Create("DRASARIO_CLUSTER_DEBUG_MODE");

		static public void Create(ComputeShader shader)
		{
			debugMaxTransientClusterCount = new GraphicsBuffer(GraphicsBuffer.Target.Structured, 1, sizeof(uint));
			debugMaxTransientClusterCount.name = nameof(debugMaxTransientClusterCount);

			DebugClusterAABBIndirectDrawArgs = new GraphicsBuffer(GraphicsBuffer.Target.IndirectArguments, 1, sizeof(uint) * 5);
			DebugClusterAABBIndirectDrawArgs.name = nameof(DebugClusterAABBIndirectDrawArgs);
			
			NativeArray<uint> data = new NativeArray<uint>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
			data[0] = 0;
			// Uploads a zero so the counter starts from a known value.
			debugMaxTransientClusterCount.SetData(data);
			data.Dispose();

			// The cube spans -1 to +1 on each axis, a cube of side 2 centred on the origin.
			ClusterAABBMesh = GraphicsHelper.BuildCubeMesh(Vector3.one * -1.0f, Vector3.one, true, false);

			NativeArray<GraphicsBuffer.IndirectDrawIndexedArgs> argsData = new NativeArray<GraphicsBuffer.IndirectDrawIndexedArgs>(1, Allocator.Persistent, NativeArrayOptions.ClearMemory);
			argsData[0] = new GraphicsBuffer.IndirectDrawIndexedArgs()
			{
				indexCountPerInstance = ClusterAABBMesh.GetIndexCount(0),
				instanceCount = 0,
				baseVertexIndex = 0,
				startIndex = 0,
				startInstance = 0,
			};
			DebugClusterAABBIndirectDrawArgs.SetData(argsData);
			argsData.Dispose();

			// One slot per view of every culling result: MaxCullingResultsPerFrame times 128. The CPU
			// array below must keep the same length, because the readback copies the whole buffer
			// into it.
			compute = ClusterCullingDebugCompute.Create(shader, ClusterInstancing.MaxCullingResultsPerFrame * MaxViewPerCulling);
			// One element, to match the one-uint counter buffer that is read back into it.
			maxTransientClusterCount = new int[1];
			cullingViewResults = new int2[ClusterInstancing.MaxCullingResultsPerFrame * MaxViewPerCulling];

            // Global binding lets any shader reach these buffers without setting them per
            // material.
            Shader.SetGlobalBuffer(ShaderProperties.ClusterDebugMaxTransientClusterCount, debugMaxTransientClusterCount);
            Shader.SetGlobalBuffer(ShaderProperties.ClusterAABBIndirectDrawArgs, DebugClusterAABBIndirectDrawArgs);

            Shader.SetKeyword(ClusterDebugMode, true);
        }
		
		static public void Dispose()
		{
			// The null checks let Dispose run more than once without throwing.
			if (debugMaxTransientClusterCount != null)
			{
				debugMaxTransientClusterCount.Dispose();
				debugMaxTransientClusterCount = null;
			}

			if (DebugClusterAABBIndirectDrawArgs != null)
			{
				DebugClusterAABBIndirectDrawArgs.Dispose();
				DebugClusterAABBIndirectDrawArgs = null;
			}

			ClusterAABBMesh = null;

			Shader.SetKeyword(ClusterDebugMode, false);

			// Passed by ref because the compute helper is a struct, so the nulling inside Dispose
			// must reach this static field and not a copy.
			ClusterCullingDebugCompute.Dispose(ref compute);
			maxTransientClusterCount = null;
			cullingViewResults = null;
		}

		static public bool IsValid()
        {
			// Returns true only between Create and Dispose, when every buffer, array, kernel and
			// the mesh is present.
			return  debugMaxTransientClusterCount != null &&
					maxTransientClusterCount != null &&
					cullingViewResults != null &&
					ClusterCullingDebugCompute.IsValid(compute) &&
					DebugClusterAABBIndirectDrawArgs != null &&
					ClusterAABBMesh != null;
        }
		
		static public void ComputeCullingViewResult(CommandBuffer cmdBuffer, int cullingResultIndex, int cullingViewIndex, GraphicsBuffer indirectArgsBuffer)
		{
			// Flattens the two indices. For example, result 2 and view 5 give 2 * 128 + 5 = 261. A
			// view index of 128 or more would land in the next result's slots.
			int globalCullingViewIndex = (cullingResultIndex * MaxViewPerCulling) + cullingViewIndex;
			ClusterCullingDebugCompute.Execute(compute, cmdBuffer, globalCullingViewIndex, indirectArgsBuffer);
		}

        static public string GenerateCullingStats(int cullingResultIndex, StatsType cullingStatsType, bool async)
		{
			if (IsValid() && ClusterInstancing.IsValid() && cullingStatsType != StatsType.None)
			{
				// A synchronous read waits for the GPU. An async read copies into the arrays only
				// when its request finishes, so the statistics built below can use values from an
				// earlier readback.
				GetData(debugMaxTransientClusterCount, maxTransientClusterCount, async);
				GetData(compute.clusterCountPerCullingView, cullingViewResults, async);
				int validCullingResultCount = ClusterInstancing.GetValidCullingResultCount();
				ClusterCullingResults cullResults = ClusterInstancing.GetCullingResults(cullingResultIndex);
				// A culling result that is not valid gives fixed invalid text, not an empty
				// string.
				if (ClusterCullingResults.IsValid(cullResults))
				{
					ClusterCullingDebugStatistics statistics = ClusterCullingDebugStatistics.Generate(ClusterInstancing.component, cullResults, cullingResultIndex, validCullingResultCount, maxTransientClusterCount, cullingViewResults);
					return ClusterCullingDebugStatistics.ToString(statistics, cullingStatsType == StatsType.Full);
				}
				else
				{
					return ClusterCullingDebugStatistics.ToString_Invalid();
				}
			}
			else
			{
				return string.Empty;
			}
		}

		static public string GenerateClusterStats(StatsType clusterStatsType)
		{
			if (IsValid() && ClusterInstancing.IsValid() && clusterStatsType != StatsType.None)
			{
				var component = ClusterInstancing.component;
				var materialStreamer = ClusterInstancing.materialStreamer;
				var instanceStreamer = ClusterInstancing.instanceStreamer;
				int validCullingResultCount = ClusterInstancing.GetValidCullingResultCount();
				// Cluster statistics use the first valid culling result, not one chosen by the
				// caller.
				ClusterCullingResults cullResults = ClusterInstancing.GetCullingResults(ClusterInstancing.GetFirstValidClusterCullingResultIndex());
				ClusterComponentDebugStatistics statistics = ClusterComponentDebugStatistics.Generate(component, instanceStreamer, materialStreamer, cullResults, validCullingResultCount);
				return ClusterComponentDebugStatistics.ToString(statistics, clusterStatsType == StatsType.Full);
			}
			else
			{
				return string.Empty;
			}
		}
		
        static public string GenerateTextureStats(StatsType statsType)
		{
			if (IsValid() && ClusterInstancing.IsValid() && statsType != StatsType.None)
			{
				ClusterTextureStreamerDebugStatistics statistics = ClusterTextureStreamerDebugStatistics.Generate(ClusterInstancing.textureStreamer);
				return ClusterTextureStreamerDebugStatistics.ToString(statistics, statsType == StatsType.Full);
			}
			else
			{
				return string.Empty;
			}
		}

		static public string GenerateMeshStats(StatsType statsType)
		{
			if (IsValid() && ClusterInstancing.IsValid() && statsType != StatsType.None)
			{
				ClusterMeshStreamerDebugStatistics statistics = ClusterMeshStreamerDebugStatistics.Generate(ClusterInstancing.meshStreamer);
				return ClusterMeshStreamerDebugStatistics.ToString(statistics);
			}
			else
			{
				return string.Empty;
			}
		}

        static public string GenerateRaytracingStats(StatsType statsType)
        {
            if (IsValid() && ClusterInstancing.IsValid() && statsType != StatsType.None)
			{
				ClusterRaytracingDebugStatistics statistics = ClusterRaytracingDebugStatistics.Generate(ClusterInstancing.raytracing);
				return ClusterRaytracingDebugStatistics.ToString(statistics);
			}
			else
			{
				return string.Empty;
			}
        }

		/// <summary>
		/// Adds up the cluster GPU, instance and material buffer sizes, the texture total and SVT
		/// video memory, and the mesh total. Raytracing memory is not counted. Returns 0 when
		/// either system is not valid.
		/// </summary>
		static public ulong GenerateTotalMemory()
		{
			ulong totalMemorySize = 0;
			if (IsValid() && ClusterInstancing.IsValid())
			{
				var component = ClusterInstancing.component;
				var materialStreamer = ClusterInstancing.materialStreamer;
				var instanceStreamer = ClusterInstancing.instanceStreamer;
				int validCullingResultCount = ClusterInstancing.GetValidCullingResultCount();
				ClusterCullingResults cullResults = ClusterInstancing.GetCullingResults(ClusterInstancing.GetFirstValidClusterCullingResultIndex());
				ClusterComponentDebugStatistics clusterStats = ClusterComponentDebugStatistics.Generate(component, instanceStreamer, materialStreamer, cullResults, validCullingResultCount);
				totalMemorySize += clusterStats.gpuTotalMemorySize;
                totalMemorySize += clusterStats.instanceMemorySize;
                totalMemorySize += clusterStats.gpuMaterialBufferSize;

				ClusterTextureStreamerDebugStatistics textureStats = ClusterTextureStreamerDebugStatistics.Generate(ClusterInstancing.textureStreamer);
				totalMemorySize += textureStats.totalSizeInBytes;
                totalMemorySize += textureStats.svtVideoMemorySize;

                ClusterMeshStreamerDebugStatistics meshStatistics = ClusterMeshStreamerDebugStatistics.Generate(ClusterInstancing.meshStreamer);
				totalMemorySize += meshStatistics.totalMemorySize;
			}
			return totalMemorySize;
		}

		static public string GenerateTotalMemoryString()
		{
			ulong totalSize = GenerateTotalMemory();
			return "Total Video Memory : " + GraphicsHelper.MemoryToString(totalSize) + "\n";
		}

		static public string ColorizeValue(string title, uint value, uint maxValue)
		{
			// N00 prints the numbers with group separators and no decimals.
			string message = string.Format("{0} : {1:N00} / {2:N00}\n", title, value, maxValue);
			// With a max of 100, a value of 100 or more is red, 80 to 99 is orange and 79 or less
			// is green. With a max of 0, every value is red.
			if (value >= maxValue * 1.0f)
			{
				return Colorize(message, "FF0000"); // Red
			}
			else if (value >= maxValue * 0.8f)
			{
				return Colorize(message, "FFA500"); // Orange
			}
			return Colorize(message, "00FF00"); // Green
		}
		
        static public string Colorize(string message, string color)
		{
			// Wraps the message in a Unity rich-text colour tag. The colour must be hex digits
			// without the leading '#'.
			return "<color=#" + color + ">" + message + "</color>";
		}

		static void GetData<T>(GraphicsBuffer buffer, T[] data, bool async) where T : struct
		{
			// With a null buffer nothing is read, and the array keeps its old contents.
			if (buffer != null)
			{
				if (async)
				{
					// The callback holds on to the array, so a later Dispose that clears the
					// static field does not stop a pending copy into that array.
					AsyncGPUReadback.Request(buffer, (AsyncGPUReadbackRequest request) =>
					{
						var readbackData = request.GetData<T>();
						// NativeArray.CopyTo needs the source and the array to be the same length.
						readbackData.CopyTo(data);
					});
				}
				else
				{
					buffer.GetData(data);
				}
			}
		}
	}
}
