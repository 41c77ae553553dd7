/*
 * Contract for a shadow-casting mesh: its mesh, bounds, transform and submesh count, per-camera
 * enablement, property block and material, a pass per submesh, a culling distance in meters, and
 * indirect arguments with per-submesh offsets. It also requires IEquatable<IShadowMesh>.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace Drasario.Graphics.Shadow
{
   public interface IShadowMesh : IEquatable<IShadowMesh>
   {
      public int GetSubmeshCount();
      public bool IsEnabled(Camera camera);

      public Mesh GetMesh();
      public Bounds GetBounds();
      public Matrix4x4 GetTransformMatrix();
      
      public int GetMaterialPass(int submeshIndex);
      public MaterialPropertyBlock GetMaterialPropertyBlock(Camera camera);
      public Material GetShadowMaterial(Camera camera, int submeshIndex);
      public float GetCullingDistanceInMeter();
      public bool IsProcedural();

      public ComputeBuffer GetIndirectArguments(Camera camera);
      public int GetIndirectArgumentOffset(int submeshIndex);
   }
}
