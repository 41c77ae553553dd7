/*
 * Catalog of part type descriptions that can look up a sub-part slot by its unique id across every
 * description.
 */
using Drasario.Core.FileSystem;
using Drasario.Core;

namespace Drasario.Racing.Catalogs
{
    public class VehiclePartTypeCatalog : IBuildableCatalog<VehiclePartTypeCatalog, VehiclePartTypeCatalogData, VehiclePartTypeDescription>
    {
        /// <summary>
        /// Scans descriptions in order and returns the first slot with that id, skipping
        /// descriptions without eligible sub-parts; it returns null when nothing matches.
        /// </summary>
        public VehiclePartTypeSubPartSlot FindSubPartSlot(UniqueId slotUniqueID)
        {
            foreach (VehiclePartTypeDescription description in Data.Descriptions)
            {
                if (description.HasEligibleSubParts)
                {
                    foreach (VehiclePartTypeSubPartSlot slot in description.EligibleSubParts.Slots)
                    {
                        if (slot.UniqueId == slotUniqueID)
                        {
                            return slot;
                        }
                    }
                }
            }
            return null;
        }
    }
}
