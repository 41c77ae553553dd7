/*
 * ScriptableObject asset holding a default building price and a per-rank price table, with a
 * lookup that maps a rank id to its price list. Entries are searched in stored order and the first
 * with a matching RankUid wins, so a duplicated rank id hides any later entry with the same id.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Serialization;
using UnityEngine;

namespace Drasario.GCU3.Currency
{
    /// <summary>
    /// Contains the  price of each upgrade building
    /// </summary>
    [UseVisualElements]
    public sealed class BuildingRankCurrencyData : ScriptableObject
    {
        [SerializeField] [FoldoutModule] private List<Game.GCU3Currency> _defaultPrice;
        [SerializeField] [FoldoutModule] private List<BuildingRankCurrency> _buildingRankCurrencies;

        public List<Game.GCU3Currency> DefaultPrice => _defaultPrice;
        public IReadOnlyList<BuildingRankCurrency> BuildingRankCurrencies => _buildingRankCurrencies;
        
        public bool TryGetBuildingRankCurrency(UniqueId rankUniqueId, out IReadOnlyList<Game.GCU3Currency> price)
        {
            foreach (BuildingRankCurrency buildingRankCurrency in _buildingRankCurrencies)
            {
                if (buildingRankCurrency.RankUid != rankUniqueId)
                    continue;

                price = buildingRankCurrency.RankPrice;
                return true;
            }
            
            // On a miss the out price is null, not an empty list, so check the return value before
            // reading it.
            price = null;
            return false;
        }
    }
}
