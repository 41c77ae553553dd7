/*
 * Turns a depth texture into a surface normal texture with one of two kernels, Simple or Detailed,
 * of a compute shader. Create looks up both kernels and two local keywords, IsValid checks all
 * four, and Dispose clears them. Execute records the work into a CommandBuffer: it picks the
 * kernel, sets the keywords from the output format and the caller's flag, binds the texel size and
 * both textures, and dispatches over the dynamic-resolution size of the depth input.
 */
using System.Runtime.CompilerServices;
using Drasario.Common;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using Unity.Mathematics;

namespace Drasario.Graphics
{
	public struct ComputeSurfaceNormalFromDepth
	{
		public static class Uniforms
		{
			public static readonly int InputDepthTexProperty = Shader.PropertyToID("_InputDepthTex");
			public static readonly int InputDepthTexTexelSizeProperty = Shader.PropertyToID("_InputDepthTexTexelSize");
			public static readonly int RWNormalProperty = Shader.PropertyToID("_RWNormal");
		}

		public static class Kernels
		{
			public const string Simple = "Simple";
			public const string Detailed = "Detailed";
		}

		public static class Keywords
		{
			public const string UsePackedNormal = "USE_PACKED_NORMAL";
			public const string WorldSpaceNormal = "WORLD_SPACE_NORMAL"; 
		}

		/// <summary>
		/// Chooses the kernel in Execute; any value other than Simple uses the Detailed kernel.
		/// </summary>
		public enum Type
		{
			Simple = 0,
			Detailed = 1
		}

		public const string DefaultComputeShaderName = "ComputeSurfaceNormalFromDepth";
		public ComputeKernel simpleKernel;
		public ComputeKernel detailedKernel;
		public LocalKeyword usedPackNormalKeyword;
		public LocalKeyword worldSpaceNormalKeyword;

		/// <summary>
		/// Does no checks itself: a missing shader or kernel leaves invalid fields behind, so
		/// callers should check IsValid before Execute.
		/// </summary>
		public static ComputeSurfaceNormalFromDepth Create(ComputeShader shader)
		{
			var system = new ComputeSurfaceNormalFromDepth();
			system.simpleKernel = ComputeKernel.TryCreate(shader, Kernels.Simple);
			system.detailedKernel = ComputeKernel.TryCreate(shader, Kernels.Detailed);
			system.usedPackNormalKeyword = new LocalKeyword(shader, Keywords.UsePackedNormal);
			system.worldSpaceNormalKeyword = new LocalKeyword(shader, Keywords.WorldSpaceNormal);
			return system;
		}

		public static void Dispose(ref ComputeSurfaceNormalFromDepth system)
		{
			ComputeKernel.Dispose(ref system.simpleKernel);
			system.simpleKernel = default;
			ComputeKernel.Dispose(ref system.detailedKernel);
			system.detailedKernel = default;
			system.usedPackNormalKeyword = default;
			system.worldSpaceNormalKeyword = default;
		}

		public static bool IsValid(in ComputeSurfaceNormalFromDepth system)
		{
			// All four parts must be present; a shader that has only one of the two kernels makes
			// the whole system invalid.
			return ComputeKernel.IsValid(system.detailedKernel) && ComputeKernel.IsValid(system.simpleKernel) && system.usedPackNormalKeyword.isValid && system.worldSpaceNormalKeyword.isValid;
		}

		public static void Execute(in ComputeSurfaceNormalFromDepth system, Type type, RenderTextureData inputDepth, RenderTextureData outputNormal, CommandBuffer cmdBuffer, bool worldSpaceNormal = false)
		{
			cmdBuffer.BeginSample("Compute Normal From Depth");
			// Bind kernel
			var kernel = type == Type.Simple ? system.simpleKernel : system.detailedKernel;

			// An integer output format turns on USE_PACKED_NORMAL, so the shader writes packed
			// normals into such targets.
			bool isIntegerFormat = GraphicsFormatUtility.IsIntegerFormat(outputNormal.Descriptor.graphicsFormat);

			// The dispatch and the texel size both use this scaled size, not the full descriptor
			// size, so only the active resolution region is processed.
			var dwSize = DynamicResolutionScaler.GetDRSSize(inputDepth.Descriptor);

			// Start of dispatch configuration
			cmdBuffer.SetKeyword(kernel.ComputeShader, system.usedPackNormalKeyword, isIntegerFormat);
			// Keywords are set on the shader, not on the kernel, so they apply to whichever kernel
			// runs next from this shader.
			cmdBuffer.SetKeyword(kernel.ComputeShader, system.worldSpaceNormalKeyword, worldSpaceNormal);
			cmdBuffer.SetComputeVectorParam(kernel.ComputeShader, Uniforms.InputDepthTexTexelSizeProperty, TextureHelper.GetTextureTexelSize(dwSize));
			kernel.SetComputeTextureParam(cmdBuffer, Uniforms.InputDepthTexProperty, inputDepth.RenderTargetID);
			kernel.SetComputeTextureParam(cmdBuffer, Uniforms.RWNormalProperty, outputNormal.RenderTargetID);
			// End of dispatch configuration

			// Needs to be aligned with the kernel numthreads.
			kernel.CeilDispatch(cmdBuffer, dwSize);

			cmdBuffer.EndSample("Compute Normal From Depth");
		}
	}
}
