/*
 * Maps countries to the radio ids playable there, and returns either one country's list or all
 * lists joined. Lookups scan the entries in order. RadioCatalogData has no body; it only ties
 * RadioDescription, this configuration and RadioCatalog together as type arguments.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Serialization;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.GCU3.Catalogs
{
    /// <summary>
    /// Configuration that defines which radio is accessible from where.
    /// </summary>
    public sealed class RadioCatalogConfiguration : IDescription
    {
        /// <summary>
        /// A neat class to remember which radios are accessible from which country.
        /// </summary>
        sealed class CountryRadioList
        {
            [DtdSerializeField]
            [UniqueIdLinker(typeof(CountryDescription))]
            public UniqueId CountryUniqueId = UniqueId.Invalid;
            [DtdSerializeField]
            [UniqueIdLinker(typeof(RadioDescription))]
            public List<UniqueId> RadioUniqueIds = new List<UniqueId>();

            //////////////////////////////

            public override string ToString()
            {
                return  "Empty";
            }
        }

        ////////////////////////////////

        [DtdSerializeField]
        List<CountryRadioList>  _radioListByCountry = new List<CountryRadioList>();

        //////////////////////////////

        public bool TryRetrieveCountryRadios(UniqueId countryUniqueId, out List<UniqueId> radioIds)
        {
            // The first entry for the country wins, and later duplicates are ignored. The stored
            // list itself is returned, so edits by the caller change the configuration.
            foreach (var entry in _radioListByCountry)
            {
                if (entry.CountryUniqueId == countryUniqueId)
                {
                    radioIds = entry.RadioUniqueIds;
                    return true;
                }
            }

            radioIds = null;
            return false;
        }

        //------------------------------

        public bool TryRetrieveAllRadios(out List<UniqueId> radioIds)
        {
            // With no entries the method returns false and radioIds is null.
            if (_radioListByCountry.Count <= 0)
            {
                radioIds = null;
                return false;
            }

            // Lists are joined in entry order and duplicates are kept; for example, A [r1, r2] and
            // B [r2] give [r1, r2, r2].
            radioIds = new List<UniqueId>();

            foreach (var entry in _radioListByCountry)
            {
                radioIds.AddRange(entry.RadioUniqueIds);
            }

            // If every entry's list is empty, this returns false but radioIds is an empty list,
            // not null.
            return radioIds.Count > 0;
        }
    }

    //================================================================================

    public sealed class RadioCatalogData : IConfigurationDatabaseData<RadioDescription, RadioCatalogConfiguration, RadioCatalog>
    {
        // DUMMY class
    }
}
