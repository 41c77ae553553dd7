/*
 * Screen is 0, so a default-initialized value reads as Screen.
 */
namespace Drasario.Graphics.Quality
{
   public enum ResolutionScalingType
   {
      Screen,
      Fixed,
   }
}
