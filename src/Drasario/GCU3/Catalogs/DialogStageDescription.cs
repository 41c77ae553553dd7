using Drasario.GCA.Catalogs;
using Drasario.Core;
using UnityEngine;
using Drasario.Serialization;
using Drasario.Core.Catalogs;
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Links a dialogue backdrop prefab to the country it belongs to.
    /// </summary>
    public sealed class DialogStageDescription : IDescription
    {
        /// <summary>
        /// The name of this specific dialogStage
        /// </summary>
        public string Name
        {
            get => _name;
        }

        /// <summary>
        /// The reference to the asset that will be displayed as the Stage. Typically the background of the scene
        /// </summary>
        public AddressableReference PrefabReference
        {
            get => _prefabReference;
        }

        /// <summary>
        /// The country related to that stage
        /// </summary>
        public UniqueId Country
        {
            // UniqueId.Invalid when no country is linked.
            get => _country;
        }

        /// <summary>
        /// Workname only; nothing in the game reads it for display.
        /// </summary>
        [Tooltip("The workname for the dialogStage. Won't be used in the game itself")]
        [DtdSerializeField]
        private string _name = string.Empty;

        [Tooltip("The country in which the stage is")]
        [DtdSerializeField]
        [UniqueIdLinker(typeof(CountryDescription))]
        private UniqueId _country = UniqueId.Invalid;

        /// <summary>
        /// Restricted to GameObject assets, so the reference can be instantiated as a prefab.
        /// </summary>
        [Tooltip("Prefab reference that will be displayed as the stage, for instance a background")]
        [DtdSerializeField]
        [AddressableReferenceType(typeof(GameObject))]
        private AddressableReference _prefabReference = AddressableReference.Default;
    }
}
