using Drasario.Graphics;

namespace Drasario.Graphics
{
   /// <summary>
   /// For each bit that represents a shading model in the g-buffer, there is a specific shading model set in Unity Editor (it is customizable).
   /// </summary>
   public enum ShadingModel : uint
   {
      /// <summary>
      /// Values are indices, not bit flags.
      /// </summary>
      None = 0,
      Base = 1,
      Emissive = 2,
      ClearCoat = 3,
      Anisotropic = 4,
      Translucent = 5,
      // explicitly define the number of shading models possible (don't change it)
      Count = 16
   }
}
