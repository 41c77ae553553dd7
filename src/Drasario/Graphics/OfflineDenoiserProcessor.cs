/*
 * Offers a request and fetch interface for an offline denoiser selected by DrasarioDenoiserType.
 * RequestDenoise and RequestAddAlbedoAndNormal each copy a source into a temporary 32-bit float
 * RGBA render texture and then release it. They use CopyTexture when size and format match and
 * Blit otherwise. IsCreated and FetchResult always return false, and Dispose does nothing.
 * _isExecuting is cleared by Initialize and then set by RequestDenoise.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace Drasario.Graphics
{
    public class OfflineDenoiserProcessor
    {
        public enum DrasarioDenoiserType
        {
            None = 0x00,
            Nvdia_Optix = 0x01,
            Intel_OpenImageDenoiser = 0x02
        }

        private bool _disposeNextResult;
        private bool _isExecuting;

        public OfflineDenoiserProcessor()
        {
        }

        /// <summary>
        /// After the first RequestDenoise this stays true, because RequestDenoise sets it right
        /// after Initialize clears it.
        /// </summary>
        public bool IsExecuting => _isExecuting;
        public bool IsCreated => false;

        private void Initialize(DrasarioDenoiserType type, int width, int height)
        {
            _isExecuting = false;
        }

        public void RequestDenoise(CommandBuffer cmdBuffer, DrasarioDenoiserType type, RenderTexture sourceColorRT, int width, int height)
        {
            // Initialize ignores type, width and height and only clears _isExecuting.
            Initialize(type, width, height);

            _isExecuting = true;

            // Sized from the source descriptor, not from the width and height arguments, with a
            // float RGBA color format and no depth.
            var targetRT = RenderTexture.GetTemporary(new RenderTextureDescriptor(sourceColorRT.descriptor.width, sourceColorRT.descriptor.height, GraphicsFormat.R32G32B32A32_SFloat, GraphicsFormat.None));
            // CopyTexture needs matching size and format. For example, a 1920x1080
            // R32G32B32A32_SFloat source is copied directly, while an 8-bit source of the same
            // size goes through Blit, which converts the format.
            if (targetRT.width == sourceColorRT.descriptor.width &&
                targetRT.height == sourceColorRT.descriptor.height &&
                targetRT.graphicsFormat == sourceColorRT.descriptor.graphicsFormat)
            {
                cmdBuffer.CopyTexture(sourceColorRT, targetRT);
            }
            else
            {
                cmdBuffer.Blit(sourceColorRT, targetRT);
            }

            RenderTexture.ReleaseTemporary(targetRT);
        }

        public void RequestAddAlbedoAndNormal(CommandBuffer cmdBuffer, RenderTextureData sourceAlbedoRTData, RenderTextureData sourceNormalRTData)
        {
            // Same copy pattern for albedo, read from the record's descriptor and render target
            // ID.
            var targetRT = RenderTexture.GetTemporary(new RenderTextureDescriptor(sourceAlbedoRTData.Descriptor.width, sourceAlbedoRTData.Descriptor.height, GraphicsFormat.R32G32B32A32_SFloat, GraphicsFormat.None));
            if (targetRT.width == sourceAlbedoRTData.Descriptor.width &&
                targetRT.height == sourceAlbedoRTData.Descriptor.height &&
                targetRT.graphicsFormat == sourceAlbedoRTData.Descriptor.graphicsFormat)
            {
                cmdBuffer.CopyTexture(sourceAlbedoRTData.RenderTargetID, targetRT);
            }
            else
            {
                cmdBuffer.Blit(sourceAlbedoRTData.RenderTargetID, targetRT);
            }

            RenderTexture.ReleaseTemporary(targetRT);

            // The variable is reused for the normal texture, which follows the same size and
            // format check.
            targetRT = RenderTexture.GetTemporary(new RenderTextureDescriptor(sourceNormalRTData.Descriptor.width, sourceNormalRTData.Descriptor.height, GraphicsFormat.R32G32B32A32_SFloat, GraphicsFormat.None));
            if (targetRT.width == sourceNormalRTData.Descriptor.width &&
                targetRT.height == sourceNormalRTData.Descriptor.height &&
                targetRT.graphicsFormat == sourceNormalRTData.Descriptor.graphicsFormat)
            {
                cmdBuffer.CopyTexture(sourceNormalRTData.RenderTargetID, targetRT);
            }
            else
            {
                cmdBuffer.Blit(sourceNormalRTData.RenderTargetID, targetRT);
            }

            RenderTexture.ReleaseTemporary(targetRT);
        }

        /// <summary>
        /// Returns false regardless of input, so callers get no result from this method.
        /// </summary>
        public bool FetchResult(CommandBuffer cmdBuffer, RenderTexture targetRT)
        {
            return false;
        }

        public void DisposeNextResult()
        {
            // Only sets the flag; nothing else in this class reads it.
            _disposeNextResult = true;
        }

        public void Dispose()
        {
        }
    }
}
