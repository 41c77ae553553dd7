/*
 * Byte-backed modes numbered 0 to 2; MAX_NUM equals 3, the number of modes.
 */
using System;

namespace Drasario.Graphics.Denoisers
{
   [Serializable]
   public enum AccumulationMode : byte
   {
      CONTINUE,
      RESTART,
      CLEAR_AND_RESTART,
      MAX_NUM
   };
}
