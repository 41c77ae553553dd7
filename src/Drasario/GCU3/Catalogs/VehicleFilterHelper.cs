/*
 * Turns a vehicle requirement tree into localization tooltip keys for the UI. A requirement is
 * first flattened by recursively expanding CompositeVehicleFilter into its leaf filters. Each leaf
 * is then mapped by its concrete type to a tooltip key, optionally dropping leaves the player
 * already satisfies with a saved vehicle. Satisfaction is read from the player save module of the
 * GCU3SaveStrategy singleton, and TryGetFirstRestrictionToolTip reduces the list to its first key.
 */
namespace Drasario.GCU3.Catalogs
{
    using Drasario.Common;
    using Drasario.GCU3.Save;
    using Drasario.GCU3.Vehicle;
    using System.Collections.Generic;

    public static class VehicleFilterHelper
    {
        /// <summary>
        /// These are localization keys, not display text; several filter types share a key, so the
        /// resulting list can hold duplicates.
        /// </summary>
        private static readonly string TOOLTIP_YEAR_RANGE = "TOOLTIP_RESTRICTION_YEAR";
        private static readonly string TOOLTIP_CATEGORY = "TOOLTIP_RESTRICTION_CLASS";
        private static readonly string TOOLTIP_REGION = "TOOLTIP_RESTRICTION_ORIGINE";
        private static readonly string TOOLTIP_MODEL = "TOOLTIP_RESTRICTION_MODEL";
        private static readonly string TOOLTIP_CONSTRUCTOR = "TOOLTIP_RESTRICTION_BRAND";

        /// <summary>
        /// Will use recursive code to split filters if element wraps multiple requirements : <see cref="CompositeVehicleFilter"/>.
        /// </summary>
        public static void ConstructSplitedVehicleFiltersList(in IVehicleFilter sourceVehicleFilter, ref List<IVehicleFilter> list)
        {
            // A null filter, whether at the root or as a child of a composite, adds nothing.
            if (sourceVehicleFilter == null)
            {
                return;
            }

            if (sourceVehicleFilter is CompositeVehicleFilter compositeFilter)
            {
                IReadOnlyList<IVehicleFilter> filterList = compositeFilter.Filters;
                // Depth-first with children kept in order: Composite[Year, Composite[Model,
                // Region]] yields Year, Model, Region.
                for (int i = 0, filterCount = filterList.Count; i < filterCount; i++)
                {
                    IVehicleFilter filter = filterList[i];
                    ConstructSplitedVehicleFiltersList(filter, ref list);
                }
            }
            else
            {
                list.Add(sourceVehicleFilter);
            }
        }

        /// <summary>
        /// Filling the list with recuperated tooltips.
        /// </summary>
        public static void GetRestrictionToolTipsList(in IVehicleFilter sourceVehicleFilter
                                                    , in bool onlyNotEligibles
                                                    , out IReadOnlyList<string> toolTipIdentifiersList)
        {
            List<string> tooltipsList = new List<string>();

            List<IVehicleFilter> splitVehiclesFiltersList = new List<IVehicleFilter>();
            // A null source gives an empty split list, so the out list is empty rather than null.
            ConstructSplitedVehicleFiltersList(sourceVehicleFilter, ref splitVehiclesFiltersList);
            for (int i = 0, filterCount = splitVehiclesFiltersList.Count; i < filterCount; i++)
            {
                IVehicleFilter filter = splitVehiclesFiltersList[i];
                if (filter is YearRangeVehicleFilter)
                {
                    // Each leaf is tested on its own against the whole garage. Owning one car that
                    // meets the year rule and another that meets the model rule hides both
                    // tooltips, even if no single car meets both.
                    if (onlyNotEligibles && OwnEligibleVehicle(filter))
                        continue;
                    tooltipsList.Add(TOOLTIP_YEAR_RANGE);
                }
                else if (filter is VehicleCategoryVehicleFilter)
                {
                    if (onlyNotEligibles && OwnEligibleVehicle(filter))
                        continue;
                    tooltipsList.Add(TOOLTIP_CATEGORY);
                }
                else if (filter is PIRangeVehicleFilter)
                {
                    if (onlyNotEligibles && OwnEligibleVehicle(filter))
                        continue;
                    tooltipsList.Add(TOOLTIP_CATEGORY);
                }
                else if (filter is RegionVehicleFilter)
                {
                    if (onlyNotEligibles && OwnEligibleVehicle(filter))
                        continue;
                    tooltipsList.Add(TOOLTIP_REGION);
                }
                else if (filter is NationalityVehicleFilter)
                {
                    if (onlyNotEligibles && OwnEligibleVehicle(filter))
                        continue;
                    tooltipsList.Add(TOOLTIP_REGION);
                }
                else if (filter is ModelVehicleFilter)
                {
                    if (onlyNotEligibles && OwnEligibleVehicle(filter))
                        continue;
                    tooltipsList.Add(TOOLTIP_MODEL);
                }
                else if (filter is ConstructorVehicleFilter)
                {
                    if (onlyNotEligibles && OwnEligibleVehicle(filter))
                        continue;
                    tooltipsList.Add(TOOLTIP_CONSTRUCTOR);
                }
                else
                {
                    // Any other filter type is logged as an error and adds no key.
                    IDrasarioLogger.LogError<GCU3Tags.UI>("Unknow filter " + filter.GetType().Name);
                }
            }
            // The out list is the same List instance filled above, exposed read-only.
            toolTipIdentifiersList = tooltipsList;
        }

        public static bool TryGetFirstRestrictionToolTip(in EventDescription eventDescription, in bool onlyNotEligibles, out string toolTipIdentifier)
        {
            // A null event description passes null requirements, which ends in an empty list and a
            // false result with toolTipIdentifier set to string.Empty.
            GetRestrictionToolTipsList(eventDescription?.VehicleRequirements, onlyNotEligibles, out IReadOnlyList<string> toolTipsList);

            if (toolTipsList.Count >= 1)
            {
                toolTipIdentifier = toolTipsList[0];
                return true;
            }
            toolTipIdentifier = string.Empty;
            return false;
        }

        public static bool OwnEligibleVehicle(in IVehicleFilter vehicleRequirements)
        {
            // No requirements means every player counts as owning an eligible vehicle.
            if (vehicleRequirements == null)
            {
                return true;
            }
            IReadOnlyList<GCU3VehicleSaveData> ownVehicles = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<Game.Save.GCU3PlayerSaveModule>().PlayerSaveData.Vehicles;
            for (int i = 0, vehiclesCount = ownVehicles.Count; i < vehiclesCount; i++)
            {
                GCU3VehicleSaveData vehicleSaveData = ownVehicles[i];
                // Null save entries are skipped; the scan stops at the first eligible vehicle, and
                // an empty garage returns false.
                if (vehicleSaveData != null && vehicleRequirements.IsEligible(vehicleSaveData))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
