/*
 * Pairs a render texture record with a command buffer record.
 */
namespace Drasario.Graphics
{
   public struct TemporaryRTData
   {
      public RenderTextureData   rt;
      public CommandBufferData   cmdBuffer;
   }
}
