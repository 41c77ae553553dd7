/*
 * Image light: a render target identifier with Y rotation and scale, plus a graphics buffer handle
 * and its table resolution.
 */
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Pathtracing
{
   public struct GPUImageInfineLight
   {
      public RenderTargetIdentifier    texture;
      public float                     rotationY;
      public float                     scale;

      public GraphicsBufferHandle      tableBuffer;
      public uint                      tableResolution;
   }
}
