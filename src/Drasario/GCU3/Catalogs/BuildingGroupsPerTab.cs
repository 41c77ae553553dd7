/*
 * One inventory tab: an optional localized title and the ordered ids of building groups listed in
 * it. The title has no initializer and may be null; the id list starts empty and is exposed
 * read-only.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Common;
using Drasario.Core.Localization;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    public class BuildingGroupsPerTab
    {
        [DtdSerializeField, OptionalModule(true)]
        private LocalizedString _localizedTabTitle;                
        [DtdSerializeField]
        [UniqueIdLinkerAttribute(typeof(BuildingGroupDescription))]
        private List<UniqueId> _buildingGroupsList = new List<UniqueId>();

        public LocalizedString LocalizedTabTitle => _localizedTabTitle;
        public IReadOnlyList<UniqueId> BuildingGroupsList => _buildingGroupsList;
    }
}
