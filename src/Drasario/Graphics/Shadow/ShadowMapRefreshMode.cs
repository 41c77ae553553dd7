/*
 * Realtime is 0, so a default-initialized field reads as Realtime.
 */
namespace Drasario.Graphics.Shadow
{
   public enum ShadowMapRefreshMode
   {
      Realtime,
      OnDemand
   }
}
