/*
 * Single-country shop availability that stays locked until a linked event is completed in story
 * progression. Both overrides consult GCU3StoryProgressionHelper.TryIsEventCompleted and then fall
 * back on the base single-country rules.
 */
using Drasario.Core;
using Drasario.Serialization;
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;

namespace Drasario.GCU3.Catalogs
{
    public sealed class OnlyMainPerformanceShopUnlockedAfterEvent : OnlyMainPerformanceShop
    {
        [DtdSerializeField]
        [UniqueIdLinker(typeof(EventDescription))]
        UniqueId _eventUid = UniqueId.Invalid;

        //////////////////////////////

        public UniqueId EventUid => _eventUid;

        //////////////////////////////

        public override bool TryGetMainPerformanceShopCountryUid(out UniqueId countryUid)
        {
            countryUid = UniqueId.Invalid;

            if(!GCU3StoryProgressionHelper.TryIsEventCompleted(in _eventUid, out bool isEventCompleted))
            {
                // A failed progression lookup counts as locked, with countryUid left Invalid.
                return false;
            }

            return isEventCompleted && base.TryGetMainPerformanceShopCountryUid(out countryUid);
        }

        //------------------------------

        public override bool IsPerformanceShopAvailable(UniqueId countryUid)
        {
            if (!base.IsPerformanceShopAvailable(countryUid))
            {
                return false;
            }

            // Once the country matches the main one, availability also needs the event completed
            // and a main country set.
            return TryGetMainPerformanceShopCountryUid(out _);
        }
    }
}
