/*
 * Asset holding the vehicle model price table plus a default visual score and a default price
 * list, with a lookup from model id to price.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.Currency
{
    /// <summary>
    /// Contains the prices of each car
    /// </summary>
    [UseVisualElements]
    public sealed class VehicleModelCurrencyData : ScriptableObject
    {
        [SerializeField] private int _defaultVisualScore;
        [SerializeField][FoldoutModule] private List<GCU3Currency> _defaultPrice;
        [SerializeField][FoldoutModule] private List<VehicleModelCurrency> _vehicleModelCurrencies;

        public int DefaultVisualScore => _defaultVisualScore;
        public List<GCU3Currency> DefaultPrice => _defaultPrice;
        public IReadOnlyList<VehicleModelCurrency> VehicleModelCurrencies => _vehicleModelCurrencies;

        public bool TryGetModelCurrency(UniqueId modelUniqueId, out IReadOnlyList<GCU3Currency> price)
        {
            // Searches in stored order and returns the first entry whose VehicleModelId matches;
            // the out value is that entry's own list reference, not a copy.
            foreach (VehicleModelCurrency vehicleModelCurrency in _vehicleModelCurrencies)
            {
                if (vehicleModelCurrency.VehicleModelId != modelUniqueId)
                    continue;

                price = vehicleModelCurrency.VehicleModelPrice;
                return true;
            }
            
            // On a miss price is null rather than empty.
            price = null;
            return false;
        }
    }
}
