/*
 * Performance shop availability limited to one configured country. Both methods are virtual so
 * subclasses can add conditions before the single-country check.
 */
using Drasario.Core;
using Drasario.Serialization;

namespace Drasario.GCU3.Catalogs
{
    public class OnlyMainPerformanceShop : IChapterPerformanceShopAvailability
    {
        public UniqueId MainPerformanceShopCountryUid => _mainPerformanceShopCountryUid;

        [DtdSerializeField]
        [UniqueIdLinker(typeof(CountryDescription))]
        UniqueId _mainPerformanceShopCountryUid = UniqueId.Invalid;

        //////////////////////////////

        public virtual bool TryGetMainPerformanceShopCountryUid(out UniqueId countryUid)
        {
            countryUid = _mainPerformanceShopCountryUid;
            // Fails when no country is configured, with countryUid left as Invalid.
            return countryUid != UniqueId.Invalid;
        }

        //------------------------------

        public virtual bool IsPerformanceShopAvailable(UniqueId countryUid)
        {
            // When no main country is set, passing UniqueId.Invalid returns true, since both sides
            // are Invalid.
            return countryUid == _mainPerformanceShopCountryUid;
        }
    }
}
