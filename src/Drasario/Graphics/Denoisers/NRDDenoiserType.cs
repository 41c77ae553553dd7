/*
 * Uint-backed and numbered in order: REBLUR kinds 0 to 9, RELAX 10 to 15, SIGMA 16 and 17,
 * REFERENCE 18, and MAX_NUM 19 as the count. Inserting a member shifts every later value.
 */
using System;

namespace Drasario.Graphics.Denoisers
{
   [Serializable]
   public enum NRDDenoiserType : uint
   {
      REBLUR_DIFFUSE,
      REBLUR_DIFFUSE_OCCLUSION,
      REBLUR_DIFFUSE_SH,
      REBLUR_SPECULAR,
      REBLUR_SPECULAR_OCCLUSION,
      REBLUR_SPECULAR_SH,
      REBLUR_DIFFUSE_SPECULAR,
      REBLUR_DIFFUSE_SPECULAR_OCCLUSION,
      REBLUR_DIFFUSE_SPECULAR_SH,
      REBLUR_DIFFUSE_DIRECTIONAL_OCCLUSION,
      RELAX_DIFFUSE,
      RELAX_DIFFUSE_SH,
      RELAX_SPECULAR,
      RELAX_SPECULAR_SH,
      RELAX_DIFFUSE_SPECULAR,
      RELAX_DIFFUSE_SPECULAR_SH,
      SIGMA_SHADOW,
      SIGMA_SHADOW_TRANSLUCENCY,
      REFERENCE,
      MAX_NUM
   };
}
