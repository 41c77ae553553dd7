/*
 * Serializable texture reference: an AssetGUID, then width, height and mip count as ints, and
 * parameters holding TextureAttributeFlags bits as a uint.
 */
using System;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterTextureAssetData
   {
      public AssetGUID                             guid;

      public int                                   width;
      public int                                   height;
      public int                                   mipCount;
      public uint                                  parameters; // TextureAttributeFlags
   }
}
