/*
 * Price rule for one PurchaseArea that holds prices per currency plus child rules, forming a tree.
 * A lookup by area checks the rule's own area, then only its direct children, and delegates to the
 * first child whose area matches. An unknown area is logged and yields -1 or null. HandleCurrency
 * and CheckCoherency walk the tree to confirm that each currency priced at a node is also priced
 * below it. Equals compares area, prices and children in order.
 */
using Drasario.Common;
using Drasario.Serialization;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Purchase
{
    [Serializable]
    public class PriceRule
    {
        [DtdSerializeField, HideInInspector]
        protected System.Collections.Generic.Dictionary<Consumable, float> _prices =
            new System.Collections.Generic.Dictionary<Consumable, float>();

        [DtdSerializeField, HideInInspector]
        protected System.Collections.Generic.List<PriceRule> _rules = new System.Collections.Generic.List<PriceRule>();

        [DtdSerializeField, HideInInspector]
        protected PurchaseArea _area;

        /// <summary>
        /// These fold-out flags are not serialized by DtdSerializeField and are ignored by Equals.
        /// </summary>
        protected bool _unfolded = true;
        protected bool _rulesUnfolded;

        public PurchaseArea Area
        {
            get => _area;
            set { _area = value; }
        }

        protected Dictionary<Consumable, float> Prices
        {
            get => _prices;
            set { _prices = value; }
        }

        public List<PriceRule> Rules
        {
            get => _rules;
            set { _rules = value; }
        }

        /* 
         * Transform a rule tree into a list
         */
        public static List<PriceRule> Linearize(PriceRule priceRule)
        {
            // Builds a pre-order list: each parent comes before its child subtrees, in list order.
            // For example, a root with children A (holding A1) and B gives root, A, A1, B. A null
            // rule gives an empty list.
            List<PriceRule> list = new List<PriceRule>();
            if (priceRule != null)
            {
                list.Add(priceRule);
                for (int i = 0; i < priceRule.Rules.Count; ++i)
                {
                    list.AddRange(Linearize(priceRule.Rules[i]));
                }
            }
            return list;
        }

        public virtual void SetPrices(Dictionary<Consumable, float> prices)
        {
            // Replaces all prices: existing entries are cleared first, so currencies missing from
            // the argument lose their price.
            _prices.Clear();
            foreach (var pair in prices)
            {
                SetPrice(pair.Key, pair.Value);
            }
        }

        public virtual void SetPrice(Consumable currency, float value)
        {
            // Overwrites the price of an existing currency and otherwise adds it.
            if (_prices.ContainsKey(currency))
            {
                _prices[currency] = value;
            }
            else
            {
                _prices.Add(currency, value);
            }
        }

        public virtual float GetPrice(Consumable currency, PurchaseArea area)
        {
            // The rule's own matching area wins even if a child has the same area.
            if (_area == area)
            {
                return GetPrice(currency);
            }
            else
            {
                // Only direct children are searched, and a matching child answers from its own
                // prices. An area held only by a grandchild is therefore reported as unknown.
                for (int i = 0; i < Rules.Count; ++i)
                {
                    if (Rules[i]._area == area)
                    {
                        return Rules[i].GetPrice(currency, area);
                    }
                }
            }

            Drasario.Common.Logger.LogError(GetType().Name, "Unknown area to retrieve price : " + area.ToString());
            // -1 means no price, both here and when the currency is missing from the matched rule.
            return -1f;
        }

        protected virtual float GetPrice(Consumable currency)
        {
            if (_prices.ContainsKey(currency))
            {
                return _prices[currency];
            }

            return -1f;
        }

        public virtual Dictionary<Consumable, float> GetPrices(PurchaseArea area)
        {
            if (_area == area)
            {
                // Returns the internal dictionary itself, so callers that edit the result change
                // this rule's prices.
                return GetPrices();
            }
            else
            {
                for (int i = 0; i < Rules.Count; ++i)
                {
                    if (Rules[i]._area == area)
                    {
                        //Recursive call
                        return Rules[i].GetPrices(area);
                    }
                }
            }

            Drasario.Common.Logger.LogError(GetType().Name, "Unknown area to retrieve price : " + area.ToString());
            return null;
        }

        public virtual bool CheckCoherency()
        {
            // For each currency priced here, every direct child must price it across its whole
            // subtree and must itself be coherent. For example, if the root prices Gold and a
            // child prices nothing, the result is false. A rule with no prices returns true
            // without visiting its children.
            foreach (var pair in _prices)
            {
                for (int i = 0; i < Rules.Count; ++i)
                {
                    if (Rules[i].HandleCurrency(pair.Key))
                    {
                        if (!Rules[i].CheckCoherency())
                            return false;
                    }
                    else
                        return false;
                }
            }

            return true;
        }

        //If a currency has prices for all its areas, returns true, otherwise false
        public virtual bool HandleCurrency(Consumable currency)
        {
            // Uses &= rather than a short-circuit, so every child subtree is visited even after a
            // miss; a leaf answers from its own prices alone.
            bool handle = _prices.ContainsKey(currency);
            for (int i = 0; i < Rules.Count; ++i)
            {
                handle &= Rules[i].HandleCurrency(currency);
            }

            return handle;
        }

        protected virtual Dictionary<Consumable, float> GetPrices()
        {
            return _prices;
        }
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
                return false;

            PriceRule priceRule = obj as PriceRule;
            if (!_area.Equals(priceRule._area))
                return false;

            if (priceRule._prices.Count != _prices.Count)
                return false;

            // Price values are compared with exact float equality.
            foreach (var pairPrice in _prices)
                if (!priceRule._prices.ContainsKey(pairPrice.Key) || priceRule._prices[pairPrice.Key] != pairPrice.Value)
                    return false;

            if (priceRule.Rules.Count != Rules.Count)
                return false;

            // Child rules are compared recursively, in list order.
            for (int i = 0; i < Rules.Count; i++)
            {
                if (!Rules[i].Equals(priceRule.Rules[i]))
                    return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        protected virtual PriceRule CreateRule()
        {
            // Returns a plain PriceRule; a derived rule can override this to supply its own type.
            return new PriceRule();
        }
    }
}
