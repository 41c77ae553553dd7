/*
 * Mesh asset reference: a count and an AssetGUID for each of the vertex and index buffers, plus
 * parameters, a ClusterAssetDataParameter kept as uint that must be cast before it is compared.
 */
using System;

using Unity.Mathematics;

using UnityEngine;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterMeshAssetData
   {
      public uint                                  vertexBufferCount;
      public AssetGUID                             vertexBufferAsset;

      public uint                                  indexBufferCount;
      public AssetGUID                             indexBufferAsset;

      public uint                                  parameters; // ClusterAssetDataParameter
   }
}
