/*
 * Bit flags for vertex processing; Everything sets all 32 bits.
 */
using System;

namespace Drasario.Graphics.ClusterInstancing
{
   [Flags]
   public enum ClusterVertexFlags
   {
      None        = 0,
      Compress    = 1 << 0,
      Coalesce    = 1 << 1,
      Everything  = ~0
   }
}
