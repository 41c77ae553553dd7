using Drasario.Serialization;
using Drasario.Core;
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Stores background configuration relative to a country.
    /// </summary>
    public sealed class CountryConfigurationDescription : IDescription
    {
        /// <summary>
        /// The description that contains the France country setup.
        /// </summary>
        public UniqueId FranceCountryDescriptionUid
        {
            // Returns UniqueId.Invalid until a country is linked in data, so callers should check
            // before looking it up.
            get => _franceCountryDescriptionUid;
        }

        /// <summary>
        /// The description that contains the Japan country setup.
        /// </summary>
        public UniqueId JapanCountryDescriptionUid
        {
            // Same as the France link: UniqueId.Invalid when no country is linked.
            get => _japanCountryDescriptionUid;
        }

        /// <summary>
        /// Linked only to CountryDescription entries, so the stored id always names a country
        /// description or stays invalid.
        /// </summary>
        [DtdSerializeField]
        [UniqueIdLinker(typeof(CountryDescription))]
        private UniqueId _franceCountryDescriptionUid = UniqueId.Invalid;

        [DtdSerializeField]
        [UniqueIdLinker(typeof(CountryDescription))]
        private UniqueId _japanCountryDescriptionUid = UniqueId.Invalid;
    }
}
