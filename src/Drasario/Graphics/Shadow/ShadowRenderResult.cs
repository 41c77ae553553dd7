/*
 * Wraps a single Matrix4x4, the shadow matrix.
 */
using UnityEngine;

namespace Drasario.Graphics.Shadow
{
   public struct ShadowRenderResult
   {
      public Matrix4x4 shadowMatrix;
   }
}
