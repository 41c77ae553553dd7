/*
 * Asset holding the paint price table, a default paint price and a CSV importer setting, with a
 * lookup from a palette id to that paint's costs.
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
    /// Contains the price of paints
    /// </summary>
    [UseVisualElements]
    public sealed class VehiclePaintCurrencyData : ScriptableObject
    {
        [Header("CSV Importer Settings")]
        [Tooltip("Is true, will overwrite data directly in some catalogs. Don't forget to reconcile modified nfis in perforce !")]
        [SerializeField] private bool _overwriteCatalogsData;
        
        [Header("Paints")]
        [SerializeField] [FoldoutModule] private List<GCU3Currency> _defaultPrice;
        [SerializeField] [FoldoutModule] private List<VehicleItemCurrencyData> _vehiclePaintCurrencies;

        public List<GCU3Currency> DefaultPrice => _defaultPrice;
        public IReadOnlyList<VehicleItemCurrencyData> VehiclePaintCurrencies => _vehiclePaintCurrencies;

        public bool TryGetPaintCurrency(UniqueId vehiclePaletteId, out IReadOnlyList<GCU3Currency> price)
        {
            foreach (VehicleItemCurrencyData vehiclePaintCurrency in _vehiclePaintCurrencies)
            {
                // Paint records reuse VehicleItemCurrencyData, so the palette id is compared
                // against VehicleItemId; the first match wins and its own price list is handed
                // out.
                if (vehiclePaintCurrency.VehicleItemId != vehiclePaletteId)
                    continue;

                price = vehiclePaintCurrency.VehicleItemPrice;
                return true;
            }
            
            // A miss yields null and false; DefaultPrice is not substituted here.
            price = null;
            return false;
        }
    }
}
