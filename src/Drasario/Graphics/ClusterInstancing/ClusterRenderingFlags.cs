/*
 * Flags for render categories; Everything is ~0, which sets all 32 bits, including bits that no
 * member names.
 */
using System;

namespace Drasario.Graphics.ClusterInstancing
{
   [Flags]
   public enum ClusterRenderingFlags
   {
      None                    = 0,
      StaticOpaque            = 1 << 0,
      DynamicOpaque           = 1 << 1,
      Shadow                  = 1 << 2,
      Transparent             = 1 << 3,
      Everything              = ~0
   }
}
