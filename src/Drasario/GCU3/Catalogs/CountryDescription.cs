using System.Collections.Generic;

using Drasario.Serialization;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;
using Drasario.Core.Localization;

using UnityEngine;
using Drasario.Common;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Stores the description of a country.
    /// </summary>
    public sealed class CountryDescription : IDescription
    {
        /// <summary>
        /// The name of the country.
        /// </summary>
        public LocalizedString Name
        {
            get => _name;
        }

        /// <summary>
        /// The flag sprite of the country.
        /// </summary>
        public AddressableReference FlagSprite
        {
            get => _flagSprite;
        }

        /// <summary>
        /// The scene that contains the performance shop 
        /// </summary>
        public string Scene
        {
            // An empty string means this country has no extra scene to load.
            get => _scene;
        }

        /// <summary>
        /// The details of the names of this country.
        /// </summary>
        public IReadOnlyList<LocalizedString> RandomPersonNamesBank
        {
            // Returns the serialized list itself, read-only; it is empty, never null, unless data
            // replaces it.
            get => _randomPersonNamesBank;
        }

        /// <summary>
        /// Only serialized and never read at runtime by this class.
        /// </summary>
        [DtdSerializeField]
        private string _editionName = string.Empty;

        [DtdSerializeField]
        private LocalizedString _name = new LocalizedString();

        [DtdSerializeField]
        private AddressableReference _flagSprite = AddressableReference.Default;

        /// <summary>
        /// Marked as a scene path so the editor can pick a scene for it; left empty when the
        /// country has none.
        /// </summary>
        [DtdSerializeField]
        [SceneAttribute(true)]
        private string _scene = string.Empty;

        [DtdSerializeField]
        private List<LocalizedString> _randomPersonNamesBank = new List<LocalizedString>();
    }
}
