/*
 * Binds the multi-region lookup state (the scale-offset buffer, the indirection 3D texture and its
 * size) as global shader properties, and uploads scale-offset arrays into a reusable structured
 * buffer. The loader uploads once per load and binds on every apply.
 */
using System.Runtime.CompilerServices;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;

namespace Drasario.Graphics
{
    public class AdaptiveProbeShaderUtils
    {
        /// <summary>
        /// Property IDs are resolved once and reused for every global set.
        /// </summary>
        public static class Uniforms
        {
            public static readonly int IndirectionTextureProp = Shader.PropertyToID("drasario_GlobalAdaptiveProbe_IndirectionTexture");
            public static readonly int IndirectionTextureSizeProp = Shader.PropertyToID("drasario_GlobalAdaptiveProbe_IndirectionTextureSize");
            public static readonly int ScaleOffsetBufferProp = Shader.PropertyToID("drasario_GlobalAdaptiveProbe_ScaleOffsetBuffer");
        }

        public static void ApplyMulti(GraphicsBuffer scaleOffsetBuffer, Texture3D indirectionTexture)
        {
            Shader.SetGlobalBuffer(Uniforms.ScaleOffsetBufferProp, scaleOffsetBuffer);
            Shader.SetGlobalTexture(Uniforms.IndirectionTextureProp, indirectionTexture);
            // The size is passed as a float vector; for example, an 8×8×4 indirection texture
            // gives (8,8,4).
            Shader.SetGlobalVector(Uniforms.IndirectionTextureSizeProp, (Vector3)new Vector3Int(indirectionTexture.width, indirectionTexture.height, indirectionTexture.depth));
        }

        /// <summary>
        /// Reuses the buffer when its count and stride still match, and otherwise rebuilds it so
        /// SetData always fits. An empty array gives a buffer with a count of one.
        /// </summary>
        public static void UploadScaleOffsetToBuffer(ref GraphicsBuffer buffer, AdaptiveProbeScaleOffset[] scaleOffsets)
        {
            var scaleOffsetsSize = Mathf.Max(1, scaleOffsets.Length);

            if (buffer == null)
            {
                buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopyDestination, scaleOffsetsSize, UnsafeUtility.SizeOf<AdaptiveProbeScaleOffset>());
                buffer.name = "AdaptiveProbeScaleOffsetBuffer";
            }

            // For example, a 4-element buffer given 6 scale-offsets is disposed and rebuilt with a
            // count of 6.
            if (buffer.count != scaleOffsetsSize || buffer.stride != UnsafeUtility.SizeOf<AdaptiveProbeScaleOffset>())
            {
                buffer.Dispose();

                buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured | GraphicsBuffer.Target.CopyDestination, scaleOffsetsSize, UnsafeUtility.SizeOf<AdaptiveProbeScaleOffset>());
                buffer.name = "AdaptiveProbeScaleOffsetBuffer";
            }

            buffer.SetData(scaleOffsets);
        }
    }
}
