/*
 * Asset holding one table of part prices, cosmetic or performance depending on which field of the
 * price registry references it, together with a default visual score and price, the part type ids
 * it covers and a CSV importer setting.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core;
using Drasario.Racing.Catalogs;
using Drasario.GCU3.Game;
using UnityEngine;

namespace Drasario.GCU3.Currency
{
    /// <summary>
    /// Contains the price of cosmetic or performance parts
    /// </summary>
    [UseVisualElements]
    public sealed class VehiclePartCurrencyData : ScriptableObject
    {
        [Header("CSV Importer Settings")]
        [Tooltip("Is true, will overwrite data directly in some catalogs. Don't forget to reconcile modified nfis in perforce !")]
        [SerializeField] private bool _overwriteCatalogsData;
        
        [Header("Default Settings")]
        [SerializeField] private int _defaultVisualScore;
        [SerializeField] [FoldoutModule] private List<GCU3Currency> _defaultPrice;
        
        [Header("Parts")]
        [SerializeField][UniqueIdLinker(typeof(VehiclePartTypeDescription))] private List<UniqueId> _vehiclePartTypes;
        [SerializeField] [FoldoutModule] private List<VehicleItemCurrencyData> _vehiclePartCurrencies;
        
        public int DefaultVisualScore => _defaultVisualScore;
        public List<GCU3Currency> DefaultPrice => _defaultPrice;
        
        public IReadOnlyList<UniqueId> VehiclePartTypes => _vehiclePartTypes;
        public IReadOnlyList<VehicleItemCurrencyData> VehiclePartCurrencies => _vehiclePartCurrencies;

        public bool TryGetPaintCurrency(UniqueId vehiclePaletteId, out IReadOnlyList<GCU3Currency> price)
        {
            foreach (VehicleItemCurrencyData vehiclePartCurrency in _vehiclePartCurrencies)
            {
                // Compares the given id with each part record's VehicleItemId in stored order and
                // returns the first match's price list reference.
                if (vehiclePartCurrency.VehicleItemId != vehiclePaletteId)
                    continue;

                price = vehiclePartCurrency.VehicleItemPrice;
                return true;
            }
            
            // A miss yields null rather than the default price.
            price = null;
            return false;
        }
    }
}
