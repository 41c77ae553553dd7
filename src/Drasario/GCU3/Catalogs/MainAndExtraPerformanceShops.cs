/*
 * Performance shop availability with one main country plus extra countries.
 * TryGetMainPerformanceShopCountryUid prefers the last visited country from the story save data
 * when that country has a shop here. Otherwise it returns the configured main country, and fails
 * only when that is Invalid.
 */
using Drasario.Core;
using Drasario.Serialization;
using Drasario.GCU3.Save;
using Drasario.GCU3.Game.Save;
using System.Collections.Generic;

namespace Drasario.GCU3.Catalogs
{
    public sealed class MainAndExtraPerformanceShops : IChapterPerformanceShopAvailability
    {
        [DtdSerializeField]
        [UniqueIdLinker(typeof(CountryDescription))]
        UniqueId _mainPerformanceShopCountryUid = UniqueId.Invalid;
        [DtdSerializeField]
        [UniqueIdLinker(typeof(CountryDescription))]
        List<UniqueId> _extraPerformanceShopsCountryUids = new List<UniqueId>();
        
        //////////////////////////////

        public List<UniqueId> ExtraPerformanceShopsCountryUids => _extraPerformanceShopsCountryUids;

        //////////////////////////////

        public bool TryGetMainPerformanceShopCountryUid(out UniqueId countryUid)
        {
            var gcu3StoryProgressionSaveModule = TrueSingleton<GCU3SaveStrategy>.Instance.GetModule<GCU3StoryProgressionSaveModule>();

            UniqueId lastVisitedCountryUid = gcu3StoryProgressionSaveModule.StoryProgressionSaveData.LastVisitedCountryUid;
            // With main A and extras [B], a last visited B returns B, while a last visited C falls
            // back to A.
            if (IsPerformanceShopAvailable(lastVisitedCountryUid))
            {
                countryUid = lastVisitedCountryUid;
                return true;
            }

            countryUid = _mainPerformanceShopCountryUid;
            return countryUid != UniqueId.Invalid;
        }

        //------------------------------

        public bool IsPerformanceShopAvailable(UniqueId countryUid)
        {
            // Checks the main country first, then scans the extras list linearly.
            return countryUid == _mainPerformanceShopCountryUid || _extraPerformanceShopsCountryUids.Contains(countryUid);
        }
    }
}
