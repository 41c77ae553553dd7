using System;

namespace Drasario.Graphics.ClusterInstancing
{
   /// <summary>
   /// This struct maps directly to VkDrawIndirectCommand and DxDrawArguments
   /// </summary>
   [Serializable]
   public struct IndirectDrawArguments
   {
      /// <summary>
      /// Four uints in API order; changing the order breaks indirect draws.
      /// </summary>
      public uint indexCount;
      public uint instanceCount;
      public uint baseVertex;
      public uint baseInstance;
   }
}
