/*
 * Holds the compute kernel that records results for one culling view, together with the GPU buffer
 * it writes to. Create looks up the kernel and allocates one two-int slot for every view across
 * all culling results. Execute binds a caller's indirect-args buffer and that result buffer, sets
 * the number of argument records and the target slot, and dispatches the kernel. Dispose releases
 * both parts. Because this is a struct, it is read through in and disposed through ref so the
 * changes reach the caller's copy.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Mathematics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Rendering;

namespace Drasario.Graphics.ClusterInstancing
{
	public struct ClusterCullingDebugCompute
	{
		public const string DefaultComputeShaderName = "ClusterDebugCompute";
		
		public static class Uniforms
		{
			public static readonly int IndirectArgsCountProperty = Shader.PropertyToID("_IndirectArgsCount");
			public static readonly int GlobalCullingViewIndexProperty = Shader.PropertyToID("_GlobalCullingViewIndex");
			public static readonly int RWClusterCountPerCullingViewProperty = Shader.PropertyToID("_RWClusterCountPerCullingView");
			public static readonly int IndirectArgsProperty = Shader.PropertyToID("_IndirectArgs");
		}
		
		public static class Kernels
		{
			public const string ComputeCullingViewResult = "ComputeCullingViewResult";
		}
		
		public ComputeKernel kernel;
		public GraphicsBuffer clusterCountPerCullingView;
		
		static public ClusterCullingDebugCompute Create(ComputeShader shader, int totalCullingViews)
		{
			ClusterCullingDebugCompute compute = new ClusterCullingDebugCompute
			{
				kernel = ComputeKernel.TryCreate(shader, Kernels.ComputeCullingViewResult),
				clusterCountPerCullingView = new GraphicsBuffer(GraphicsBuffer.Target.Structured, totalCullingViews, sizeof(int) * 2)
			};

			compute.clusterCountPerCullingView.name = nameof(compute.clusterCountPerCullingView);
			return compute;
		}

		static public void Dispose(ref ClusterCullingDebugCompute compute)
		{
			ComputeKernel.Dispose(ref compute.kernel);
			if (compute.clusterCountPerCullingView != null)
			{
				compute.clusterCountPerCullingView.Dispose();
				compute.clusterCountPerCullingView = null;
			}
		}

		static public bool IsValid(in ClusterCullingDebugCompute compute)
		{
			return ComputeKernel.IsValid(compute.kernel) && compute.clusterCountPerCullingView != null;
		}

		static public void Execute(in ClusterCullingDebugCompute compute, CommandBuffer cmdBuffer, int globalCullingViewIndex, GraphicsBuffer indirectArgs)
		{
			if (!IsValid(compute))
			{
				return;
			}

			// Counts whole argument records from the buffer's byte size. For example, 100 elements
			// of 4 bytes give 400 bytes, divided by the size of IndirectDrawArguments. Integer
			// division drops any leftover bytes.
			int indirectArgsCount = (indirectArgs.count * indirectArgs.stride) / UnsafeUtility.SizeOf<IndirectDrawArguments>();

			var kernel = compute.kernel;
			kernel.SetComputeBufferParam(cmdBuffer, Uniforms.IndirectArgsProperty, indirectArgs);
			kernel.SetComputeBufferParam(cmdBuffer, Uniforms.RWClusterCountPerCullingViewProperty, compute.clusterCountPerCullingView);
			cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.IndirectArgsCountProperty, indirectArgsCount);
			cmdBuffer.SetComputeIntParam(kernel.ComputeShader, Uniforms.GlobalCullingViewIndexProperty, globalCullingViewIndex);
			// Exactly one thread group is dispatched, whatever indirectArgsCount is.
			kernel.Dispatch(cmdBuffer, 1, 1, 1);
		}
	}
}
