using System.Collections.Generic;
using Drasario.Core;

namespace Drasario.Racing.Catalogs
{
    /// <summary>
    /// Collection of paint palettes describers, used to hold the palettes
    /// </summary>
    public class VehiclePaintCollection : SortedList<UniqueId, VehiclePaintPalette>
    {
        /// <summary>
        /// Ignores a palette whose id is already present instead of throwing like SortedList.Add,
        /// so the first palette registered for an id is kept.
        /// </summary>
        public void Add(VehiclePaintPalette paint)
        {
            if (!ContainsKey(paint.UniqueId))
                Add(paint.UniqueId, paint);
        }
    }
}
