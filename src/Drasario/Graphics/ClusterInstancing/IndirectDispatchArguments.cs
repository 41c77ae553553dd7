namespace Drasario.Graphics.ClusterInstancing
{
   /// <summary>
   /// This struct maps directly to DxDispatchArguments and VkDispatchArguments
   /// </summary>
   public struct IndirectDispatchArguments
   {
      /// <summary>
      /// Thread group counts; field order is fixed by the API layout.
      /// </summary>
      public uint threadGroupX;
      public uint threadGroupY;
      public uint threadGroupZ;
   }
}
