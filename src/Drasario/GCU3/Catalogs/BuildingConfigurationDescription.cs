/*
 * Serialized building configuration holding the dockable categories and the inventory tab layout
 * as a list of BuildingGroupsPerTab. Both lists have no initializer, so they are null when not
 * set, and both are exposed read-only.
 */
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    public class BuildingConfigurationDescription : IDescription
    {
        [DtdSerializeField]
        private List<BuildingCategory> _dockableCategories;
        [DtdSerializeField]
        private List<BuildingGroupsPerTab> _inventoryDisplayOrder;
        
        public IReadOnlyList<BuildingCategory> DockableCategories  => _dockableCategories;
         public IReadOnlyList<BuildingGroupsPerTab> InventoryDisplayOrder => _inventoryDisplayOrder;
    }
}
