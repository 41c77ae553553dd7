using System;
using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;

namespace Drasario.GCU3.Game.PerformanceShop
{

    [Serializable]
    public partial class StructureCatalogData : IDatabaseData
    {
        /// <summary>
        /// Floors are keyed by UniqueId. Keeping each key equal to its value's UniqueId is left to
        /// whoever fills the dictionary.
        /// </summary>
        [DtdSerializeField]  
        private Dictionary<UniqueId, FloorDescription> _floorDescriptions = new Dictionary<UniqueId, FloorDescription>();

        public Dictionary<UniqueId, FloorDescription> FloorDescriptions
        {
            get => _floorDescriptions;
            // The setter swaps in the caller's dictionary as is, and it may be null.
            set => _floorDescriptions = value;
        }

        [DtdSerializeField]  
        private Dictionary<UniqueId, ThemeDescription> _themeDescriptions = new Dictionary<UniqueId, ThemeDescription>();

        public Dictionary<UniqueId, ThemeDescription> ThemeDescriptions
        {
            get => _themeDescriptions;
            set => _themeDescriptions = value;
        }

        public Type GetCatalogType()
        {
            // This ties the data to StructureCatalog, the catalog type the theme sequence reads
            // themes from.
            return typeof(StructureCatalog);
        }

        public void OnPreSerialize(ICatalog catalog)
        {
            
        }

        /// <summary>
        /// No fixups run after load, so the dictionaries are used exactly as deserialized.
        /// </summary>
        public void OnPostDeserialize(ICatalog catalog)
        {
            
        }
    }
}
