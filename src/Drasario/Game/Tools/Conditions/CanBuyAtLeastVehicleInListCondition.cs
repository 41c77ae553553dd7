/*
 * Holds when the player can afford at least one vehicle model from the configured list. Prices
 * come from the ItemPricesData asset, and affordability comes from GCU3CurrencyHelper.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Tools;
using Drasario.GCU3.Currency;
using Drasario.Racing.Catalogs;
using Drasario.Serialization;

namespace Drasario.Game.Tools.Conditions
{
    /// <summary>
    /// Condition for being able to afford at least one vehicle of a list
    /// </summary>
    [MenuPath("Vehicle/Can buy at least Vehicle in list")]
    public class CanBuyAtLeastVehicleInListCondition : ICondition
    {
        [DtdSerializeField, UniqueIdLinker(typeof(VehicleModel))]
        private List<UniqueId> _modelUniqueIdsList = new List<UniqueId>();

        public override bool Evaluate()
        {
            ItemPricesData itemPricesData = DatabaseManager.Instance.GetScriptableObject<ItemPricesData>();

            int count = _modelUniqueIdsList.Count;
            // An empty list counts as satisfied, so a condition with no models configured passes.
            if (count <= 0)
            {
                return true;
            }

            for (int i = 0; i < count; i++)
            {
                var uniqueId = _modelUniqueIdsList[i];

                // Invalid ids and models with no price entry are skipped and cannot make the
                // condition true; for example, a list of Invalid plus one unpriced model returns
                // false.
                if (uniqueId == UniqueId.Invalid)
                {
                    continue;
                }

                if (!itemPricesData.TryGetVehicleModelPrice(uniqueId, out var priceData))
                {
                    continue;
                }

                // The first affordable model ends the search.
                if (GCU3CurrencyHelper.CanBuy(priceData.VehicleModelPrice))
                {
                    return true;
                }
            }
            
            return false;
        }
    }
}
