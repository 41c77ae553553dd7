/*
 * Pairs a uniform grid description with its 3D texture.
 */
using UnityEngine;

namespace Drasario.Graphics
{
   public struct ShadowProbeBakeData
   {
      public ProbeUniformGridDescription  description;
      public Texture3D                    texture;
   }
}
