/*
 * Off is 0, then PCF3Taps 1, PCF5Taps 2 and BlueNoise 3.
 */
namespace Drasario.Graphics.Shadow
{
   public enum ShadowMapFiltering
   {
      Off,
      PCF3Taps,
      PCF5Taps,
      BlueNoise
   }
}
