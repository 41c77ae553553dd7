namespace Drasario.Graphics.ClusterInstancing
{
   /// <summary>
   /// This struct maps directly to VkDrawIndexedIndirectCommand and DxDrawIndexedArguments
   /// </summary>
   public struct IndirectDrawIndexedArguments
   {
      /// <summary>
      /// Five uints in API order: index count, instance count, first index, base vertex, base
      /// instance.
      /// </summary>
      public uint indexCount;
      public uint instanceCount;
      public uint firstIndex;
      public uint baseVertex;
      public uint baseInstance;
   }
}
