/*
 * Bloom wraps one compute kernel and binds a bloom texture and its texel size, either to that
 * kernel's shader or globally on a command buffer. IsValid reports the kernel's validity, Dispose
 * releases it, and both parameter setters do nothing when the texture data is invalid.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.PostProcessing
{
    public struct Bloom
    {
        public static Bloom Create(in ComputeKernel computeKernel)
        {
            return new()
            {
                _computeKernel = computeKernel
            };
        }

        public static void Dispose(ref Bloom bloom)
        {
            ComputeKernel.Dispose(ref bloom._computeKernel);
        }

        public static bool IsValid(in Bloom bloom)
        {
            return ComputeKernel.IsValid(in bloom._computeKernel);
        }

        /// <summary>
        /// Binds the texture to this struct's kernel, while the texel-size vector is set on the
        /// kernel's compute shader.
        /// </summary>
        public static void SetComputeParameters (in Bloom bloom, in RenderTextureData bloomRenderTexture, CommandBuffer cmdBuffer)
        {
            ComputeShader computeShader = bloom._computeKernel.ComputeShader;

			if (bloomRenderTexture.IsValid)
			{
				ComputeKernel kernel = bloom._computeKernel;
				kernel.SetComputeTextureParam(cmdBuffer, Uniforms.BloomTexProperty, bloomRenderTexture.RenderTargetID);
				cmdBuffer.SetComputeVectorParam(computeShader, Uniforms.BloomTexelSizeProperty, TextureHelper.GetTextureTexelSize(bloomRenderTexture));
			}
		}

        /// <summary>
        /// Sets the same two properties globally, for shaders that are not dispatched through the
        /// wrapped kernel.
        /// </summary>
        public static void SetGlobalParameters(in RenderTextureData bloomRenderTexture, CommandBuffer cmdBuffer)
        {
            if (bloomRenderTexture.IsValid)
            {
                cmdBuffer.SetGlobalTexture(Bloom.Uniforms.BloomTexProperty, bloomRenderTexture.RenderTargetID);
                cmdBuffer.SetGlobalVector(Uniforms.BloomTexelSizeProperty, TextureHelper.GetTextureTexelSize(bloomRenderTexture));
            }
        }

        #region Internal
        private static class Uniforms
        {
            public static readonly int BloomTexProperty = Shader.PropertyToID("_BloomTex");
            public static readonly int BloomTexelSizeProperty = Shader.PropertyToID("_BloomTex_TexelSize");
        }

        /// <summary>
        /// The only state; copies of the struct share whatever the kernel refers to.
        /// </summary>
        ComputeKernel _computeKernel;
        #endregion
    }
}
