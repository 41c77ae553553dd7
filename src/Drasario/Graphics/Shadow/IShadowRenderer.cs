/*
 * Two-method shadow renderer contract: PrepareShadow and DrawShadow each receive a CommandBuffer
 * and ShadowRenderParameters, matching the two function pointers in AdditionalShadowRenderer.
 */
using Drasario.Graphics.Shadow;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace Drasario.Graphics.Shadow
{
   public interface IShadowRenderer
   {
      public void PrepareShadow(CommandBuffer cmdBuffer, ShadowRenderParameters parameters);

      public void DrawShadow(CommandBuffer cmdBuffer, ShadowRenderParameters parameters);
   }
}
