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

        // Floors and themes are IUnique, not IDescription: they are held in the dictionaries above
        // and reached through StructureCatalog, so the IDescription view of this data holds none.
        // Ids name a floor or a theme.

        public int DescriptionCount => 0;

        public Type GetDescriptionType()
        {
            return typeof(IDescription);
        }

        /// <summary>
        /// Floors and themes have no add and remove hooks.
        /// </summary>
        public void OnPreRemove()
        {

        }

        public void OnPostAdd()
        {

        }

        public void AddDescription(IDescription description)
        {
            // As the other catalog data do for a description of another type: logged, not added.
            Drasario.Common.Logger.LogError(GetType().Name, "You tried adding a description of the wrong type to the database data. Expected: " + nameof(FloorDescription) + " or " + nameof(ThemeDescription) + ", actual: " + description.GetType().Name);
        }

        public bool RemoveDescription(UniqueId uniqueId)
        {
            if (_floorDescriptions.Remove(uniqueId) | _themeDescriptions.Remove(uniqueId))
            {
                return true;
            }

            Drasario.Common.Logger.LogError(GetType().Name, "An error occurred while removing the description with Unique ID " + uniqueId);
            return false;
        }

        public bool HasDescription(UniqueId uniqueId)
        {
            return _floorDescriptions.ContainsKey(uniqueId) || _themeDescriptions.ContainsKey(uniqueId);
        }

        public IDescription GetConfiguration()
        {
            return null;
        }

        public IReadOnlyList<IDescription> GetIDescriptions()
        {
            return Array.Empty<IDescription>();
        }

        public IDescription GetIDescription(UniqueId uniqueId)
        {
            return null;
        }

        public IDescription GetIDescriptionAt(int index)
        {
            // No range check, as in the other catalog data: there is no index to read.
            return GetIDescriptions()[index];
        }

        public void Clear()
        {
            _floorDescriptions.Clear();
            _themeDescriptions.Clear();
        }
    }
}
