/*
 * Limits which vehicle parts are offered for installation. Each filter accepts parts of one part
 * type, and optionally only some levels. FilterParts removes from a list every part that no filter
 * accepts, so several filters combine as a union. The bypass flag is only stored and exposed for
 * callers.
 */
using System;
using System.Collections.Generic;

using Drasario.Common;
using Drasario.Core;

using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Game.PerformanceShop
{
    public class PartsInstallationFilter : PermissionFilter
    {
        private int _restrictedPartType = 0;
        private HashSet<int> _restrictedLevels = null;
        private bool _bypassTypeSelection = false;

        public int RestrictedParType => _restrictedPartType;
        public bool BypassTypeSelection => _bypassTypeSelection;

        public PartsInstallationFilter(int restrictedPartType, bool bypassTypeSelection = false)
        {
            _restrictedPartType = restrictedPartType;
            _bypassTypeSelection = bypassTypeSelection;
        }

        public PartsInstallationFilter(int restrictedPartType, int[] restrictedLevels, bool bypassTypeSelection = false)
        {
            _restrictedPartType = restrictedPartType;
            _bypassTypeSelection = bypassTypeSelection;
            if (restrictedLevels != null)
            {
                _restrictedLevels = new HashSet<int>(restrictedLevels);
                // The count is taken after duplicates collapse, so {2, 2} also logs the error. A
                // null level array accepts every level of the type.
                if (_restrictedLevels.Count < 2)
                {
                    Logger.LogError(GetType().Name, "Creating a filter with less than 2 levels allowed ! This means that type will not be displayed at all, as 1 installable isn't enough to work with.");
                }
            }
        }

        public bool Validates(VehiclePart partDescription)
        {
            if (partDescription.PartTypeId == _restrictedPartType)
            {
                if ((_restrictedLevels == null || _restrictedLevels.Contains(partDescription.Level)))
                {
                    return true;
                }
            }

            return false;
        }

        public static bool FilterParts(ref List<VehiclePart> installableDescriptions, List<PartsInstallationFilter> filters)
        {
            bool hasFilteredParts = false;
            if (filters != null && filters.Count > 0)
            {
                VehiclePart partDescription;
                // Walking backwards means RemoveAt never shifts an entry that is still to be
                // visited. Example: in [A, B, C] with B rejected, removing index 1 leaves index 0
                // (A) unchanged for the next step.
                for (int partIndex = installableDescriptions.Count - 1; partIndex >= 0; partIndex--)
                {
                    partDescription = installableDescriptions[partIndex];
                    bool validates = false;
                    foreach (PartsInstallationFilter filter in filters)
                    {
                        // OR across filters, so a part is kept if any filter validates it. The
                        // method returns true when at least one part was removed and false when
                        // filters is null or empty.
                        validates |= filter.Validates(partDescription);
                    }
                    if (!(validates))
                    {
                        installableDescriptions.RemoveAt(partIndex);
                        hasFilteredParts = true;
                    }
                }
            }

            return hasFilteredParts;
        }

        public override void Delete()
        {
            
        }
    }
}
