/*
 * Wraps a serializable char array, which is null in a default value.
 */
using System;

namespace Drasario.Graphics.ClusterInstancing
{
   [Serializable]
   public struct ClusterInstancingStringBuffer
   {
      public char[] ptr;
   }
}
