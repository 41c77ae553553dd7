/*
 * Holds the modifier configuration for purchases in two maps, one keyed by item id and one by
 * purchase type. An id entry overrides the type entry for that item. IsModified reports whether
 * either map applies, and GetModifier checks the id map first and falls back to the type map.
 * Equality compares both maps entry by entry, regardless of insertion order.
 */
using System.Collections.Generic;
using Drasario.Core.Purchase;
using Drasario.Serialization;

namespace Purchase
{
    [System.Serializable]
    public class PurchaseModifierDescription
    {
        public Dictionary<string, IPurchaseModifier> PurchaseModifiers { get { return _purchaseModifiers; } }
        public Dictionary<PurchaseType, IPurchaseModifier> PurchaseModifiersType { get { return _purchaseModifiersType; } }

        [DtdSerializeField, UnityEngine.HideInInspector] protected Dictionary<string, IPurchaseModifier> _purchaseModifiers = new Dictionary<string, IPurchaseModifier>();
        [DtdSerializeField, UnityEngine.HideInInspector] protected Dictionary<PurchaseType, IPurchaseModifier> _purchaseModifiersType = new Dictionary<PurchaseType, IPurchaseModifier>();
        public bool IsModified(string itemId, PurchaseType type)
        {
            return _purchaseModifiers.ContainsKey(itemId) || _purchaseModifiersType.ContainsKey(type);
        }
        /// <summary>
        /// Convenience overload that reads the id and purchasable type from the item and defers to
        /// the overload above.
        /// </summary>
        public bool IsModified(IPurchasable item)
        {
            return IsModified(item.GetItemId(), item.GetPurchasableType());
        }
        /// <summary>
        /// Id entries win, so an item with both an id entry and a type entry gets the id one. With
        /// no id entry, the type map is indexed directly, which throws KeyNotFoundException when
        /// the type is absent; call IsModified first.
        /// </summary>
        public IPurchaseModifier GetModifier(string itemId, PurchaseType type)
        {
            if (!_purchaseModifiers.ContainsKey(itemId))
            {
                return _purchaseModifiersType[type];
            }
            return _purchaseModifiers[itemId];
        }
        public IPurchaseModifier GetModifier(IPurchasable item)
        {
            return this.GetModifier(item.GetItemId(), item.GetPurchasableType());
        }

        /// <summary>
        /// Both maps must have the same count, and every key in this one must exist in the other
        /// with a modifier whose Equals returns true. Equal counts plus that check make the key
        /// sets identical.
        /// </summary>
        public override bool Equals(object obj)
        {

            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            var other = obj as PurchaseModifierDescription;
            if (_purchaseModifiers.Count != other._purchaseModifiers.Count)
            {
                return false;
            }

            foreach (var purchaseModifier in _purchaseModifiers)
            {
                if (!other._purchaseModifiers.ContainsKey(purchaseModifier.Key) ||
                    !other._purchaseModifiers[purchaseModifier.Key].Equals(purchaseModifier.Value))
                {
                    return false;
                }
            }

            if (_purchaseModifiersType.Count != other._purchaseModifiersType.Count)
            {
                return false;
            }

            foreach (var purchaseModifier in _purchaseModifiersType)
            {
                if (!other._purchaseModifiersType.ContainsKey(purchaseModifier.Key) ||
                    !other._purchaseModifiersType[purchaseModifier.Key].Equals(purchaseModifier.Value))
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
    }
}
