/*
 * Conversion entry that prices a consumable amount by combining a PivotModifier with a base unit
 * cost, then rounds the result up with the modifier's own Ceil. The consumable constructor tags
 * the entry as the pivot kind and gives it a fresh modifier, while the parameterless constructor
 * keeps the field defaults.
 */
using System;

using UnityEngine;

using Drasario.Common;
using Drasario.Core.Savegame;
using Drasario.Serialization;
using Drasario.Core.Purchase;


namespace Purchase
{
    public class ConsumablePivotConversion : IConsumableHardConversion
    {
        [DtdSerializeField]
        protected PivotModifier _pivotModifier = PivotModifier.Default;
        public PivotModifier PivotModifier { get => _pivotModifier; set => _pivotModifier = value; }

        [DtdSerializeField]
        protected float _baseUnitCost = 1.0f;
        public float BaseUnitCost { get => _baseUnitCost; set => _baseUnitCost = value; }

        /// <summary>
        /// Leaves _type as the base class sets it, and keeps PivotModifier.Default and a unit cost
        /// of 1.
        /// </summary>
        public ConsumablePivotConversion()
        {
        }

        public ConsumablePivotConversion(Consumable consumable) : base(consumable)
        {
            _type = ConsumableHardConversionType.Pivot;
            _pivotModifier = new PivotModifier("Pivot");
        }

        // Method
        public override bool GetHardCurrencyConvertedPrice(float amountToConvert, ref float convertedPrice)
        {
            // Always writes a price and returns true: the amount and unit cost go to the
            // modifier's Compute, and the modifier's Ceil rounds the result.
            convertedPrice = _pivotModifier.Ceil(_pivotModifier.Compute(amountToConvert, _baseUnitCost));
            return true;
        }

        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            // The type is checked before base.Equals, and the unit cost is compared as an exact
            // float.
            if (!base.Equals(obj))
                return false;

            ConsumablePivotConversion _consumableRateConversion = obj as ConsumablePivotConversion;

            if (!_pivotModifier.Equals(_consumableRateConversion._pivotModifier))
                return false;

            if (_baseUnitCost != _consumableRateConversion._baseUnitCost)
                return false;

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
