using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Shadow
{
   public static class ShadowCulling
   {
      /// <summary>
      /// Caps the number of planes a result holds; it must match the shader.
      /// </summary>
      public const int MaxPlaneCount = 10;

      // C# equivalent of FullShadowCullingData in ShadowCulling.hlsl
      public struct ShadowCullingData
      {
         /// <summary>
         /// Culling volume of a light: six face flags, eight corners, twelve edges.
         /// </summary>
         public unsafe fixed bool isLightFacingPlane[6]; // 6 faces, each with a flag indicating if it's a light-facing plane
         public unsafe fixed float vertices[8 * 3]; // 8 vertices, each with x, y, z
         /// <summary>
         /// Each edge stores the indices of its two vertices and two faces.
         /// </summary>
         public unsafe fixed byte edgeVertIndices[12];
         public unsafe fixed byte edgeFaceIndices[12];
      }
      
      // C# equivalent of ShadowCullingResult in ShadowCulling.hlsl
      public struct ShadowCullingResult
      {
         /// <summary>
         /// Only the first planeCount planes are valid.
         /// </summary>
         public int planeCount;
         public unsafe fixed float
            planes[4 * MaxPlaneCount]; // Each plane is a float4 (x, y, z, w) where ax + by + cz + d = 0
      };
   }
}
