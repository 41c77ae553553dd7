/*
 * Orders opponent records by the squared length of LocalOffset, largest first. A smaller offset
 * compares as greater, so a sort puts the farthest record at index 0. Squared lengths keep the
 * same order without a square root.
 */
using System.Collections.Generic;

namespace Drasario.Vehicle
{
    public class OpponentRaceDataComparer : IComparer<OpponentRaceData>
    {
        public int Compare(OpponentRaceData x, OpponentRaceData y)
        {
            float sqrMagn1 = x.LocalOffset.sqrMagnitude;
            float sqrMagn2 = y.LocalOffset.sqrMagnitude;
            if (sqrMagn1 < sqrMagn2)
                return 1;
            else if (sqrMagn1 > sqrMagn2)
                return -1;
            else
                return 0;
        }
    }
}
