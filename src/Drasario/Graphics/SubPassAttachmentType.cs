/*
 * Target is 0 and Input is 1.
 */
namespace Drasario.Graphics
{
   public enum SubPassAttachmentType
   {
      Target,
      Input
   }
}
