/*
 * Holds only the anisotropic filtering level, as a uint.
 */
namespace Drasario.Graphics
{
   public struct StreamingTextureArraySettings
   {
      public uint                               anisoLevel;
   }
}
