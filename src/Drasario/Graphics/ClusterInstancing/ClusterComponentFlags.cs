using System;

namespace Drasario.Graphics.ClusterInstancing
{
   [Flags]
   public enum ClusterComponentFlags
   {
      LocalTransforms = 1 << 0,
      GPUCull = 1 << 1,
      /// <summary>
      /// Bit 2 is skipped, so flag values are not contiguous.
      /// </summary>
      EnableRaytracing = 1 << 3,
      /// <summary>
      /// Culls instances during LOD selection, bounded by the LOD feedback capacity.
      /// </summary>
      EnableLimiter = 1 << 4,

   }
}
