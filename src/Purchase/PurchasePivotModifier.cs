/*
 * Changes only the price of a purchase, through a single PivotModifier, and returns reward,
 * required level and build delay unchanged. It works with exactly one base price. With several, it
 * logs an error and returns the first price; with none, it returns a Dollar price of -1. The input
 * type defaults to ItemCount, and the InputType and ModifierInputType properties read the same
 * field.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Purchase;
using Drasario.Serialization;

namespace Purchase
{
    [System.Serializable]
    public class PurchasePivotModifier : IPurchaseModifier
    {
        [DtdSerializeField, UnityEngine.HideInInspector]
        private PivotModifier _priceModifier = new PivotModifier("Price");
        [DtdSerializeField, UnityEngine.HideInInspector]
        private ModifierInputType _modifierInputType = ModifierInputType.ItemCount;
        
        public PurchaseModifierType Type
        {
            get { return PurchaseModifierType.Pivot; }
        }
        public ModifierInputType InputType
        {
            get { return _modifierInputType; }
        }
        public PivotModifier PriceModifiers
        {
            get { return _priceModifier; }
            set { _priceModifier = value; }
        }
        public ModifierInputType ModifierInputType
        {
            get { return _modifierInputType; }
            set { _modifierInputType = value; }
        }

        /// <summary>
        /// Replaces the field initializer with PivotModifier.Default renamed to Price, and resets
        /// the input type to ItemCount.
        /// </summary>
        public PurchasePivotModifier()
        {
            _priceModifier = PivotModifier.Default;
            _priceModifier.Name = "Price";
            _modifierInputType = ModifierInputType.ItemCount;
        }

        /// <summary>
        /// With one base price, the value becomes Ceil(Compute(t, value)) divided by t. For t = 4,
        /// if Ceil(Compute(4, value)) is 38, the stored value is 9.5. A t of 0 is a float division,
        /// so it gives infinity or NaN rather than throwing.
        /// </summary>
        public PriceField ModifyPrice(List<PriceField> baseValues, float t)
        {
            if (baseValues.Count > 1)
            {
                Logger.LogError(GetType().Name,
                    "A purchase pivot modifier can only work with one input price! Check your item, it may have several currencies as prices.");
                return baseValues[0];
            }
            if (baseValues.Count == 1)
            {
                var priceField = baseValues[0];
                priceField.Value = _priceModifier.Ceil(_priceModifier.Compute(t, priceField.Value))/t;
                return priceField;
            }
            Logger.LogError(GetType().Name,
                "A purchase pivot modifier can only work with one input price! Check your item, it may have no price at all.");
            return new PriceField(Consumable.Dollar, -1);
        }

        public float ModifyReward(float baseValue, float t)
        {
            return baseValue;
        }

        public float ModifyNeededLevel(float baseValue, float t)
        {
            return baseValue;
        }

        public float ModifyBuildDelay(float baseValue, float t)
        {
            return baseValue;
        }

        /// <summary>
        /// Equal when the type, the input type and the price pivot all match.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            var other = obj as PurchasePivotModifier;
            if (this.Type != other.Type ||
                _modifierInputType != other._modifierInputType ||
                !_priceModifier.Equals(other._priceModifier))
            {
                return false;
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
