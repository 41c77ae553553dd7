/*
 * Uncompressed vertex layout: position, normal, tangent, four UV sets and a Color32, taking 76
 * bytes per vertex in declared order.
 */
using System;


using UnityEngine;
using Unity.Mathematics;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterVertex
   {
      public Vector3    position;
      public Vector3    normal;
      public Vector4    tangent;
      public Vector2    uv0;
      public Vector2    uv1;
      public Vector2    uv2;
      public Vector2    uv3;
      public Color32    color;
   }
}
