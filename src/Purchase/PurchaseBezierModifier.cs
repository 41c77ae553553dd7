/*
 * Scales an item's price, reward, required level and build delay by Bezier curves evaluated at t,
 * multiplying each base value by the curve value and rounding with that curve's own Round. The
 * price curve is chosen by range of t. Each BezierCurrencyModifier applies from its MinThreshold
 * up to the next entry's threshold and targets one currency among the item's base prices.
 * UpdateThreshold keeps those thresholds ascending so the range search stays ordered. Equals
 * compares every curve, the input type and the price list in order.
 */
using System.Collections.Generic;
using Drasario.Common;
using Drasario.Core.Purchase;
using Drasario.Serialization;

namespace Purchase
{
    [System.Serializable]
    public class PurchaseBezierModifier : IPurchaseModifier
    {
        [DtdSerializeField, UnityEngine.HideInInspector]
        private List<BezierCurrencyModifier> _priceModifiers;
        [DtdSerializeField, UnityEngine.HideInInspector]
        private BezierModifier _levelModifier;
        [DtdSerializeField, UnityEngine.HideInInspector]
        private BezierModifier _rewardModifier;
        [DtdSerializeField, UnityEngine.HideInInspector]
        private BezierModifier _buildDelayModifier;
        [DtdSerializeField, UnityEngine.HideInInspector]
        private ModifierInputType _modifierInputType;

        public PurchaseModifierType Type
        {
            get { return PurchaseModifierType.Bezier; }
        }

        public List<BezierCurrencyModifier> PriceModifiers
        {
            get { return _priceModifiers; }
            set { _priceModifiers = value; }
        }
        public BezierModifier LevelModifier
        {
            get { return _levelModifier; }
            set { _levelModifier = value; }
        }
        public BezierModifier BuildDelayModifier
        {
            get { return _buildDelayModifier; }
            set { _buildDelayModifier = value; }
        }
        public BezierModifier RewardModifier
        {
            get { return _rewardModifier; }
            set { _rewardModifier = value; }
        }
        public ModifierInputType InputType
        {
            get { return _modifierInputType; }
            set { _modifierInputType = value; }
        }

        /// <summary>
        /// Starts with one default currency modifier and separately named Level, Reward and Build
        /// Delay curves, with PurchaseCount as the input type.
        /// </summary>
        public PurchaseBezierModifier()
        {
            _priceModifiers = new List<BezierCurrencyModifier>() { new BezierCurrencyModifier() };
            _priceModifiers = new List<BezierCurrencyModifier>() { new BezierCurrencyModifier() };
            _levelModifier = new BezierModifier("Level");
            _rewardModifier = new BezierModifier("Reward");
            _buildDelayModifier = new BezierModifier("Build Delay");
            _modifierInputType = ModifierInputType.PurchaseCount;
        }

        /// <summary>
        /// Walks the list in order and returns the first entry whose range, from its own
        /// MinThreshold up to but excluding the next one, contains t. Any t not matched earlier
        /// falls through to the last entry, including a t below the first threshold. With
        /// thresholds 0 and 10, t = 4 picks the first entry, while t = 15 and t = -1 both pick the
        /// second. An empty list returns null.
        /// </summary>
        private BezierCurrencyModifier GetBezierCurrencyModifier(float t)
        {
            for (var i = 0; i < _priceModifiers.Count; i++)
            {
                if (i == _priceModifiers.Count - 1)
                {
                    return _priceModifiers[i];
                }
                else if (t >= _priceModifiers[i].MinThreshold && t < _priceModifiers[i + 1].MinThreshold)
                {
                    return _priceModifiers[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Only the base price in the chosen modifier's currency changes, and its value becomes
        /// Round(Compute(t) * value), so a curve value of 1.5 on a base of 20 gives Round(30). If
        /// no modifier is found, or its currency is absent from the base prices, an error is
        /// logged. The first base price is then returned as given, or a Dollar price of -1 when the
        /// list is empty.
        /// </summary>
        public PriceField ModifyPrice(List<PriceField> baseValues, float t)
        {
            var modifier = GetBezierCurrencyModifier(t);
            if(modifier != null)
            {
                var index = baseValues.FindIndex(field => field.Currency == modifier.Currency);
                if (index >= 0 && index < baseValues.Count)
                {
                    var priceField = baseValues[index];
                    priceField.Value = modifier.BezierModifier.Round(modifier.BezierModifier.Compute(t) * priceField.Value);
                    return priceField;
                }
                
                Logger.LogError(GetType().Name, $"You want the currency {modifier.Currency.ToString()} that does not exist in the item.");
            }
            else
            {
                Logger.LogError(GetType().Name, $"No modifier found for this value of t = {t}");
            }
            return baseValues.Count > 0 ? baseValues[0] : new PriceField(Consumable.Dollar, -1);
        }
        /// <summary>
        /// Same multiply-then-round pattern as the price, using the reward curve. The
        /// required-level and build-delay methods below follow it with their own curves.
        /// </summary>
        public float ModifyReward(float baseValue, float t)
        {
            return _rewardModifier.Round(_rewardModifier.Compute(t) * baseValue);
        }
        public float ModifyNeededLevel(float baseValue, float t)
        {
            return _levelModifier.Round(_levelModifier.Compute(t) * baseValue);
        }

        public float ModifyBuildDelay(float baseValue, float t)
        {
            return _buildDelayModifier.Round(_buildDelayModifier.Compute(t) * baseValue);
        }

        /// <summary>
        /// Equality requires the same runtime type, the same input type and equal level, build
        /// delay and reward curves. The price modifiers must also be equal position by position, so
        /// the same entries in a different order do not compare equal.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            var other = obj as PurchaseBezierModifier;
            if (this.Type != other.Type ||
                _modifierInputType != other._modifierInputType ||
                !_levelModifier.Equals(other._levelModifier) ||
                !_buildDelayModifier.Equals(other._buildDelayModifier) ||
                !_rewardModifier.Equals(other._rewardModifier) ||
                _priceModifiers.Count != other._priceModifiers.Count)
            {
                return false;
            }
            for (var i = 0; i < _priceModifiers.Count; i++)
            {
                if (!_priceModifiers[i].Equals(other._priceModifiers[i]))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
        /// <summary>
        /// True only when two things hold. The item's prices, as returned by GetPrices for level 0
        /// in the World area, must include this modifier's currency. At most one entry in the list
        /// may use that currency.
        /// </summary>
        private bool CheckPriceModifiers(BezierCurrencyModifier modifier, List<BezierCurrencyModifier> modifiers, string itemId, PurchaseDescription description)
        {
            return description.GetPrices(itemId, 0, PurchaseArea.World, true).ContainsKey(modifier.Currency) && modifiers.FindAll(modif => modif.Currency == modifier.Currency).Count <= 1;
        }
        /// <summary>
        /// Forces each MinThreshold to be at least 0.01 above the previous one, starting from 0,
        /// and leaves larger values alone. Thresholds 0, 0, 5 become 0, 0.01, 5, and a first
        /// threshold of -2 becomes 0.
        /// </summary>
        private void UpdateThreshold()
        {
            var previousMin = 0f;
            for (var i = 0; i < _priceModifiers.Count; i++)
            {
                if(_priceModifiers[i].MinThreshold < previousMin)
                {
                    _priceModifiers[i].MinThreshold = previousMin;
                }
                
                previousMin = _priceModifiers[i].MinThreshold + 0.01f ;
            }
        }
        /// <summary>
        /// One price rule: the currency it modifies, the curve applied to it and the lowest t at
        /// which it starts to apply. A new instance targets Consumable.Count with a curve named
        /// Price and a threshold of 0.
        /// </summary>
        public class BezierCurrencyModifier
        {
            public Consumable Currency { get { return _currency; } set { _currency = value; } }

            public BezierModifier BezierModifier { get { return _bezierModifier; } set { _bezierModifier = value; } }
            public float MinThreshold {get{ return _minThreshold;} set { _minThreshold = value;}}

            [DtdSerializeField] private float _minThreshold;
            [DtdSerializeField]
            private BezierModifier _bezierModifier = new BezierModifier("Price");
            [DtdSerializeField]
            private Consumable _currency = Consumable.Count;
            public BezierCurrencyModifier()
            {
                
            }

            public BezierCurrencyModifier(float minThreshold, BezierModifier bezierModifier ,Consumable currency)
            {
                _minThreshold = minThreshold;
                _bezierModifier = bezierModifier;
                _currency = currency;
            }
            
            /// <summary>
            /// Thresholds are compared with exact float equality, together with the currency and
            /// the curve.
            /// </summary>
            public override bool Equals(object obj)
            {

                if (obj == null || this.GetType() != obj.GetType())
                {
                    return false;
                }

                var other = obj as BezierCurrencyModifier;
                if (_minThreshold != other._minThreshold || _currency != other._currency||
                    !_bezierModifier.Equals(other._bezierModifier))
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
}
