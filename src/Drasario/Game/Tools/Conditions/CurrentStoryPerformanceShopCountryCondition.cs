/*
 * Compares the configured country with the country of the Performance Shop at the current point of
 * story progression.
 */
using Drasario.GCU3.Assets.GCU3.Runtime.Scripts.Game.Story;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Tools;
using Drasario.GCU3.Catalogs;
using Drasario.Serialization;

namespace Drasario.Game.Tools.Conditions
{
    /// <summary>
    /// Condition for the current story Place's Performance Shop Country
    /// </summary>
    [MenuPath("Story/Current Story Performance Shop Country")]
    public class CurrentStoryPerformanceShopCountryCondition : ICondition
    {
        [DtdSerializeField, UniqueIdLinker(typeof(CountryDescription))]
        private UniqueId _countryUniqueId = UniqueId.Invalid;

        public override bool Evaluate()
        {
            // When no current country can be read, the condition fails instead of comparing, so
            // even a configured Invalid id cannot match here.
            if (!GCU3StoryProgressionHelper.TryGetCurrentPerformanceShopCountryId(out var currentID))
            {
                return false;
            }

            return _countryUniqueId == currentID;
        }
    }
}
