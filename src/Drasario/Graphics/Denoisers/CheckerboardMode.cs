/*
 * Byte-backed; OFF is 0, and MAX_NUM, which is 3, counts the modes.
 */
using System;

namespace Drasario.Graphics.Denoisers
{
   [Serializable]
   public enum CheckerboardMode : byte
   {
      OFF,
      BLACK,
      WHITE,
      MAX_NUM
   };
}
