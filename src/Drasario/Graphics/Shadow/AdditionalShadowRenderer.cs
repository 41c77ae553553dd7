/*
 * Holds two managed function pointers, each taking a CommandBuffer and ShadowRenderParameters and
 * returning nothing, so calling them needs unsafe code. IModuleShadowRenderer declares DrawShadow
 * with the same parameters.
 */
using Drasario.Graphics;
using JetBrains.Annotations;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Shadow
{
   // emulate an interface by using function pointers
   public unsafe struct AdditionalShadowRenderer
   {
      public delegate* managed<CommandBuffer, ShadowRenderParameters, void> drawShadows;
      public delegate* managed<CommandBuffer, ShadowRenderParameters, void> prepareShadows;
   }

   public interface IModuleShadowRenderer
   {
      public void DrawShadow(CommandBuffer cmdBuffer, ShadowRenderParameters parameters);
   }
}
