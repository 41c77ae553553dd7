/*
 * Wraps one kernel of a ComputeShader as a small value type holding the shader, the kernel index
 * and the kernel's thread group sizes. TryCreate resolves a kernel by name and reads its group
 * sizes. IsValid treats a null shader as "not created", so a default instance and a failed lookup
 * look the same. The Dispatch overloads send group counts as given, either right away or recorded
 * into a CommandBuffer. The CeilDispatch overloads first turn a size in threads into group counts
 * using the stored sizes. Because it is a struct, every copy carries its own fields, and changes
 * made to a copy do not reach the original.
 */
using UnityEngine;
using UnityEngine.Rendering;
using Drasario.Common;
using UnityEngine.Experimental.Rendering;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace Drasario.Graphics
{
	public struct ComputeKernel
	{
		/// <summary>
		/// A null value here marks the kernel as not created; IsValid checks it and Dispose sets
		/// it.
		/// </summary>
		public ComputeShader ComputeShader;
		/// <summary>
		/// The kernel index from FindKernel. It only has meaning together with ComputeShader above.
		/// </summary>
		public int Index;
		/// <summary>
		/// Thread group sizes, filled only by UpdateKernelThreadGroupSizes. They stay zero in a
		/// default instance, so CeilDispatch and CeilDispatchArgument need a kernel built through
		/// TryCreate.
		/// </summary>
		public int X, Y, Z;

		/// <summary>
		/// On a null shader or an unknown kernel name this logs a warning and returns default,
		/// which IsValid reports as invalid. HasKernel is checked before FindKernel, so a missing
		/// name never reaches FindKernel.
		/// </summary>
		public static ComputeKernel TryCreate(ComputeShader computeShader, string kernelName)
		{
			if (computeShader == null)
			{
				IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(ComputeShader),
					"ComputeShader is null, can't initialize " + kernelName + ".");
				return default;
			}

			if (computeShader.HasKernel(kernelName) == false)
			{
				IDrasarioLogger.LogWarning<GraphicsLogTag>(nameof(ComputeShader),
					computeShader.name + " don't have " + kernelName + " as kernel.");
				return default;
			}

			ComputeKernel kernel = default;
			kernel.ComputeShader = computeShader;
			kernel.Index = computeShader.FindKernel(kernelName);
			kernel.UpdateKernelThreadGroupSizes();
			return kernel;
		}

		public static bool TryCreate(ref ComputeKernel kernel, ComputeShader computeShader, in string kernelName)
		{
			kernel = TryCreate(computeShader, kernelName);
			return IsValid(in kernel);
		}

		/// <summary>
		/// Builds the kernel only when it is not valid yet. An already valid kernel is kept as it
		/// is, even if computeShader or kernelName now point elsewhere.
		/// </summary>
		public static bool Validate(ref ComputeKernel kernel, ComputeShader computeShader, in string kernelName)
		{
			if (IsValid(in kernel))
				return true;

			return TryCreate(ref kernel, computeShader, in kernelName);
		}

		public static bool IsValid(in ComputeKernel kernel) => kernel.ComputeShader != null;

		/// <summary>
		/// Only drops the shader reference, which makes IsValid false. Index and the group sizes
		/// keep their old values, and the shader asset itself is left alone.
		/// </summary>
		public static void Dispose(ref ComputeKernel computeKernel)
		{
			computeKernel.ComputeShader = null;
		}

		public void Dispatch(int argumentX, int argumentY, int argumentZ) =>
			ComputeShader.Dispatch(Index, argumentX, argumentY, argumentZ);

		public void Dispatch(Vector3Int arguments) =>
			ComputeShader.Dispatch(Index, arguments.x, arguments.y, arguments.z);

		public void Dispatch(int3 arguments) =>
			ComputeShader.Dispatch(Index, arguments.x, arguments.y, arguments.z);

		public void Dispatch(CommandBuffer buffer, int argumentX, int argumentY, int argumentZ) =>
			buffer.DispatchCompute(ComputeShader, Index, argumentX, argumentY, argumentZ);

		public void Dispatch(CommandBuffer buffer, Vector3Int arguments) =>
			buffer.DispatchCompute(ComputeShader, Index, arguments.x, arguments.y, arguments.z);

		public void Dispatch(CommandBuffer buffer, int3 arguments) =>
			buffer.DispatchCompute(ComputeShader, Index, arguments.x, arguments.y, arguments.z);

		public void DispatchIndirect(CommandBuffer buffer, GraphicsBuffer indirectArgs, uint indirectArgsOffset = 0) =>
			buffer.DispatchCompute(ComputeShader, Index, indirectArgs, indirectArgsOffset);

		public void DispatchIndirect(CommandBuffer buffer, ComputeBuffer indirectArgs, uint indirectArgsOffset = 0) =>
			buffer.DispatchCompute(ComputeShader, Index, indirectArgs, indirectArgsOffset);

		/// <summary>
		/// Runs at once on the shader. The CommandBuffer overloads below only record the dispatch,
		/// and it runs later when the buffer runs.
		/// </summary>
		public void CeilDispatch(int sizeX, int sizeY, int sizeZ)
		{
			var arguments = CeilDispatchArgument(sizeX, sizeY, sizeZ);
			ComputeShader.Dispatch(Index, arguments.x, arguments.y, arguments.z);
		}

		public void CeilDispatch(Vector3Int size)
		{
			var arguments = CeilDispatchArgument(size);
			ComputeShader.Dispatch(Index, arguments.x, arguments.y, arguments.z);
		}

		public void CeilDispatch(CommandBuffer buffer, int sizeX, int sizeY = 1, int sizeZ = 1)
		{
			var arguments = CeilDispatchArgument(sizeX, sizeY, sizeZ);
			buffer.DispatchCompute(ComputeShader, Index, arguments.x, arguments.y, arguments.z);
		}

		public void CeilDispatch(CommandBuffer buffer, Vector3Int size)
		{
			var arguments = CeilDispatchArgument(size);
			buffer.DispatchCompute(ComputeShader, Index, arguments.x, arguments.y, arguments.z);
		}

		/// <summary>
		/// The 2D size gets a depth of 1, so with a Z group size of 1 this dispatches one group in
		/// Z.
		/// </summary>
		public void CeilDispatch(CommandBuffer buffer, Vector2Int size)
		{
			CeilDispatch(buffer, new Vector3Int(size.x, size.y, 1));
		}

		/// <summary>
		/// Rounds size divided by group size upwards so that each thread position is covered. For
		/// example, 1920x1080x1 with 8x8x1 groups gives 240x135x1, and 1921 wide gives 241 groups,
		/// where the last group is only partly inside the size.
		/// </summary>
		public Vector3Int CeilDispatchArgument(int sizeX, int sizeY, int sizeZ)
		{
			return Vector3Int.CeilToInt(new Vector3(
				sizeX / (float)X,
				sizeY / (float)Y,
				sizeZ / (float)Z
			));
		}

		public Vector3Int CeilDispatchArgument(Vector3Int size)
		{
			return Vector3Int.CeilToInt(new Vector3(
				size.x / (float)X,
				size.y / (float)Y,
				size.z / (float)Z
			));
		}

		public void SetComputeBufferParam(CommandBuffer commandBuffer, int property, ComputeBuffer computeBuffer)
		{
			commandBuffer.SetComputeBufferParam(ComputeShader, Index, property, computeBuffer);
		}

		public void SetComputeBufferParam(CommandBuffer commandBuffer, int property, GraphicsBuffer graphicsBuffer)
		{
			commandBuffer.SetComputeBufferParam(ComputeShader, Index, property, graphicsBuffer);
		}

		public void SetComputeTextureParam(CommandBuffer commandBuffer, int property, RenderTargetIdentifier renderTarget)
		{
			commandBuffer.SetComputeTextureParam(ComputeShader, Index, property, renderTarget);
		}

		public void SetComputeTextureParam(CommandBuffer commandBuffer, int property, RenderTargetIdentifier renderTarget, int mipLevel)
		{
			commandBuffer.SetComputeTextureParam(ComputeShader, Index, property, renderTarget, mipLevel);
		}

		/// <summary>
		/// Index and ComputeShader must be set first. Call this on the stored variable, not on a
		/// copy, or the new sizes are lost.
		/// </summary>
		public void UpdateKernelThreadGroupSizes()
		{
			ComputeShader.GetKernelThreadGroupSizes(Index, out var threadGroupSizeX, out var threadGroupSizeY, out var threadGroupSizeZ);
			X = (int)threadGroupSizeX;
			Y = (int)threadGroupSizeY;
			Z = (int)threadGroupSizeZ;
		}
	}
}
