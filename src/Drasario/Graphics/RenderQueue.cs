/*
 * Queue numbers sort by value, not by declaration: the shadow entries 1997 to 1999 come before
 * Geometry at 2000, and the Ghost range 3949 to 3999 sits just below Overlay at 4000.
 */
namespace Drasario.Graphics
{
   public enum RenderQueue
   {
      Background      = 1000,
      
      Geometry        = 2000,
      AlphaTest       = 2450,
      GeometryLast    = 2500,

      Transparent     = 3000,

      Overlay         = 4000,

      ShadowReceiver = 1997,
      ShadowReceiverAlpha = 1998,
      ShadowCaster = 1999,
      
      GhostStart = 3949,
      GhostEnd = 3999,
   }
}
