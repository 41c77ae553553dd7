/*
 * Changes price and build delay through two SeasonalModifier lookup tables, and leaves reward and
 * required level unchanged. Each table returns its stored value for the whole-number part of t, or
 * the base value when it has no entry. A hit therefore replaces the base rather than scaling it.
 * As with the pivot modifier, the price path needs exactly one base price, and the input type
 * defaults to SeasonalContent.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Purchase;
using Drasario.Serialization;

namespace Purchase
{
    [System.Serializable]
    public class PurchaseSeasonalModifier : IPurchaseModifier
    {
        [DtdSerializeField, UnityEngine.HideInInspector]
        private SeasonalModifier _priceModifier = new SeasonalModifier("Price");
        [DtdSerializeField, UnityEngine.HideInInspector]
        private SeasonalModifier _delayModifier = new SeasonalModifier("Delay");
        [DtdSerializeField, UnityEngine.HideInInspector]
        private ModifierInputType _modifierInputType = ModifierInputType.SeasonalContent;
        
        public PurchaseModifierType Type
        {
            get { return PurchaseModifierType.Seasonal; }
        }
        public ModifierInputType InputType
        {
            get { return _modifierInputType; }
        }
        public SeasonalModifier PriceModifiers
        {
            get { return _priceModifier; }
            set { _priceModifier = value; }
        }
        public ModifierInputType ModifierInputType
        {
            get { return _modifierInputType; }
            set { _modifierInputType = value; }
        }
        public SeasonalModifier DelayModifier
        {
            get { return _delayModifier; }
            set { _delayModifier = value; }
        }
        /// <summary>
        /// SeasonalModifier.Default builds a new instance on every read. The price and delay tables
        /// are therefore separate objects, and renaming one does not rename the other.
        /// </summary>
        public PurchaseSeasonalModifier()
        {
            _priceModifier = SeasonalModifier.Default;
            _priceModifier.Name = "Price";
            _delayModifier = SeasonalModifier.Default;
            _delayModifier.Name = "Delay";
            _modifierInputType = ModifierInputType.SeasonalContent;
        }
        /// <summary>
        /// With several base prices, an error is logged and the first is returned unmodified; with
        /// none, a Dollar price of -1 is returned. For a price table holding 50 under key 3, t =
        /// 3.7 sets the value to 50, while t = 2 keeps the base.
        /// </summary>
        public PriceField ModifyPrice(List<PriceField> baseValues, float t)
        {
            if (baseValues.Count > 1)
            {
                Logger.LogError(GetType().Name,
                    "A purchase Seasonal modifier can only work with one input price! Check your item, it may have several currencies as prices.");
                return baseValues[0];
            }
            if (baseValues.Count == 1)
            {
                var priceField = baseValues[0];
                priceField.Value = _priceModifier.Compute(t, priceField.Value);
                return priceField;
            }
            Logger.LogError(GetType().Name,
                "A purchase Seasonal modifier can only work with one input price! Check your item, it may have no price at all.");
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

        /// <summary>
        /// Uses the delay table the same way: a base delay of 120 stays 120 unless the table holds
        /// an entry for the truncated t.
        /// </summary>
        public float ModifyBuildDelay(float baseValue, float t)
        {
            return _delayModifier.Compute(t, baseValue);
        }

        /// <summary>
        /// Equal when the type, the input type and both seasonal tables match.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            var other = obj as PurchaseSeasonalModifier;
            if (this.Type != other.Type ||
                _modifierInputType != other._modifierInputType ||
                !_priceModifier.Equals(other._priceModifier) || 
                !_delayModifier.Equals(other._delayModifier))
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
