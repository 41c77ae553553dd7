/*
 * Orders parts by ascending Level. The repartition sorts its installable parts with it.
 */
using System.Collections.Generic;

namespace Drasario.Racing.Catalogs
{
    
    // Custom comparer for the parts
    public class VehiclePartLevelComparer : IComparer<VehiclePart>
    {
        public int Compare(VehiclePart x, VehiclePart y)
        {
            return x.Level.CompareTo(y.Level);
        }
    }
}
