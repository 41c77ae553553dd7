/*
 * Mip streaming settings: three uint sizing values and the compute shader that clears buffers, a
 * reference that is null by default.
 */
using UnityEngine;

namespace Drasario.Graphics
{
   public struct StreamingTextureArrayMipSettings
   {
      public uint                                 materialIndirectionCount;
      public uint                                 maxTextureSize;
      public uint                                 feedbackResolutionFactor;
      public ComputeShader                        clearBufferShader;
   }
}
