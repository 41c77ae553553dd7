/*
 * Byte-backed: OFF is 0, AREA_3X3 is 1, AREA_5X5 is 2, and MAX_NUM, 3, serves as the count.
 */
using System;

namespace Drasario.Graphics.Denoisers
{
   [Serializable]
   public enum HitDistanceReconstructionMode : byte
   {
      OFF,
      AREA_3X3,
      AREA_5X5,
      MAX_NUM
   };
}
