namespace Drasario.Graphics
{
   public enum RenderAttachmentTargetType
   {
      /// <summary>
      /// Selects where a sub-pass attachment comes from.
      /// </summary>
      Temp,       // global target
      UseInput,   // only in input
      Builtin     // use an engine frame buffer
   }
}
