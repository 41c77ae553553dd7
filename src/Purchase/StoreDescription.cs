/*
 * Describes a purchasable store entry: its id and name, required level, consumable state, rewards,
 * image paths, platform-specific store ids and the ids of the catalog entries it contains. Through
 * IPurchasable it reports itself as PurchaseType.Store with its id, name, level and reward
 * settings. Its own price accessors are obsolete and return -1 or an empty map. AddReward keeps at
 * most one reward per Consumable type, and CheckItemsConsistency prunes contained ids that a
 * PurchaseDescription no longer knows.
 */
using System.Linq;
using Drasario.Core;
using Drasario.Core.Purchase;
using Drasario.Serialization;
using UnityEngine;

namespace Purchase
{
    using System.Collections.Generic;
    using Logger = Drasario.Common.Logger;

    [System.Serializable]
    public class StoreDescription : IPurchasable , IUniqueStr
    {
        [DtdSerializeField, UnityEngine.HideInInspector]
        private float _price;
        [DtdSerializeField, UnityEngine.HideInInspector]
        protected uint _levelNeeded;
        [DtdSerializeField, UnityEngine.HideInInspector]
        protected ConsumableState _consumableState;
        
        public string UniqueID { get { return _uniqueID; } set { _uniqueID = value; } }
        public virtual string Name { get { return _name; } set { _name = value; } }
        public float Price { get { return _price; } set { _price = value; } }
        public PurchaseType Type { get { return _type; } set { _type = value; } }
        /// <summary>
        /// Read-only wrapper over the live list, so later reward changes show through. Edit rewards
        /// with the methods below.
        /// </summary>
        public IList<Reward> Rewards { get { return _rewards.AsReadOnly(); } }
        public uint LevelNeeded { get { return _levelNeeded; } set { _levelNeeded = System.Math.Max(0, value); } }
        public ConsumableState ConsumableStateItem { get { return _consumableState; } set { _consumableState = value; } }
        public bool ShowInCashShop { get { return _showInCashShop; } set { _showInCashShop = value; } }
        public bool InstantRewards { get { return _instantRewards; } set { _instantRewards = value; } }
        /// <summary>
        /// ToArray copies, so changing the returned array does not change the stored paths.
        /// </summary>
        public string[] ImagesPath { get { return _imagesPath.ToArray(); } }
        public Dictionary<RuntimePlatform, string> PlatformSpecificIds { get { return _platformSpecificIds; } set { _platformSpecificIds = value; } }
        /// <summary>
        /// The getter returns the live list and the setter replaces it. AddItem and RemoveItem act
        /// on whichever list is current.
        /// </summary>
        public List<string> Items { get { return _items; } set { _items = value; } }

        [DtdSerializeField, UnityEngine.HideInInspector] protected string _name = "No-name";
        [DtdSerializeField, UnityEngine.HideInInspector] protected string _uniqueID = "";
        [DtdSerializeField, UnityEngine.HideInInspector] protected PurchaseType _type = PurchaseType.Store;
        [DtdSerializeField, UnityEngine.HideInInspector] private List<string> _imagesPath = new List<string>();
        [DtdSerializeField, UnityEngine.HideInInspector] protected List<Reward> _rewards = new List<Reward>();
        [DtdSerializeField, UnityEngine.HideInInspector] protected bool _showInCashShop = true;
        [DtdSerializeField, UnityEngine.HideInInspector] protected bool _instantRewards = true;
        /// <summary>
        /// Keyed by RuntimePlatform. An entry here takes the place of the unique id in
        /// GetPlatformStoreId for that platform.
        /// </summary>
        [DtdSerializeField, UnityEngine.HideInInspector] protected Dictionary<RuntimePlatform, string> _platformSpecificIds = new Dictionary<RuntimePlatform, string>();
        [DtdSerializeField, UnityEngine.HideInInspector] private List<string> _items = new List<string>();

        public StoreDescription() { }

        /// <summary>
        /// Rewards, items and image paths must match position by position. Platform ids must hold
        /// the same keys with equal strings, so their insertion order does not matter. Name, type,
        /// consumable state, level and the two flags must also match.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || this.GetType() != obj.GetType())
            {
                return false;
            }

            var other = obj as StoreDescription;
            if (_rewards.Count != other._rewards.Count)
            {
                return false;
            }
            for (var i = 0; i < _rewards.Count; i++)
            {
                if (!_rewards[i].Equals(other._rewards[i]))
                {
                    return false;
                }
            }
            if (other._platformSpecificIds.Count != _platformSpecificIds.Count)
            {
                return false;
            }
            foreach (var platformId in _platformSpecificIds)
            {
                if (!other._platformSpecificIds.ContainsKey(platformId.Key) || 
                    other._platformSpecificIds[platformId.Key] != platformId.Value)
                {
                    return false;
                }
            }
            if (_items.Count != other._items.Count)
            {
                return false;
            }

            for (var i = 0; i < _items.Count; i++)
            {
                if (_items[i] != other._items[i])
                {
                    return false;
                }
            }

            if (!Name.Equals(other.Name) ||
                !Type.Equals(other.Type) ||
                !_consumableState.Equals(other._consumableState) ||
                !LevelNeeded.Equals(other._levelNeeded) ||
                !_showInCashShop.Equals(other._showInCashShop) ||
                !_instantRewards.Equals(other._instantRewards))
            {
                return false;
            }

            if (_imagesPath.Count != other._imagesPath.Count)
            {
                return false;
            }

            for (var i = 0; i < _imagesPath.Count; i++)
            {
                if (!_imagesPath[i].Equals(other._imagesPath[i]))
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
        
        public virtual bool ContainsReward(Consumable type)
        {
            for (var i = 0; i < _rewards.Count; ++i)
            {
                if (_rewards[i].Type == type)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the first reward of that type, or null when none exists.
        /// </summary>
        public virtual Reward GetReward(Consumable type)
        {
            for (var i = 0; i < _rewards.Count; ++i)
            {
                if (_rewards[i].Type == type)
                {
                    return _rewards[i];
                }
            }
            return null;
        }

        public virtual void ClearRewards()
        {
            _rewards.Clear();
        }

        /// <summary>
        /// Inserts a new reward or overwrites the value of the existing one. With a reward of that
        /// type worth 10, calling this with 25 leaves one reward of that type worth 25.
        /// </summary>
        public virtual void AddReward(Consumable type, int value)
        {
            if (!ContainsReward(type))
            {
                _rewards.Add(new Reward(type, value));
            }
            else
            {
                GetReward(type).Value = value;
            }
        }

        /// <summary>
        /// Unlike the overload above, an existing reward of the same type is kept, and the new one
        /// is rejected with a logged error.
        /// </summary>
        public virtual void AddReward(Reward reward)
        {
            if (!ContainsReward(reward.Type))
            {
                _rewards.Add(reward);
            }
            else
            {
                Logger.LogError(GetType().Name, $"Cannot add an existing type of reward : {reward.Type.ToString()}");
            }
        }

        /// <summary>
        /// Removes the reward of that type and does nothing when none exists.
        /// </summary>
        public virtual void RemoveReward(Consumable type)
        {
            if (ContainsReward(type))
            {
                var reward = GetReward(type);
                _rewards.Remove(reward);
            }
        }
        
        /// <summary>
        /// Ids are collected first and removed afterwards, because removing inside the index loop
        /// would shift later entries and skip some. List.Remove drops one occurrence per call, and
        /// a missing id that appears twice is collected twice. Ids a, b, a with a missing therefore
        /// end as b.
        /// </summary>
        public void CheckItemsConsistency(PurchaseDescription description)
        {
            List<string> itemsToRemove = new List<string>();
            for (int i = 0; i < _items.Count; i++)
            {
                if (!ContainsItem(_items[i], description))
                {
                    itemsToRemove.Add(_items[i]);
                }
            }
            for (int i = 0; i < itemsToRemove.Count; i++)
            {
                Logger.Log(GetType().Name, "Remove Item "+itemsToRemove[i]+" as it has disappear from catalog");
                _items.Remove(itemsToRemove[i]);

            }
        }

        /// <summary>
        /// Appends without checking, so the same id can be listed twice.
        /// </summary>
        public void AddItem(string itemId)
        {
            _items.Add(itemId);
        }
        
        /// <summary>
        /// Removes only the first occurrence of the id.
        /// </summary>
        public void RemoveItem(string itemId)
        {
            if (ContainsItem(itemId))
            {
                _items.Remove(itemId);
            }
        }

        public void ClearItems()
        {
            _items.Clear();
        }

        public bool ContainsItem(string itemId)
        {
            return _items.Contains(itemId);
        }

        /// <summary>
        /// Looks up the id for the platform the app is running on, and falls back to the unique id
        /// when that platform has no entry.
        /// </summary>
        public virtual string GetPlatformStoreId()
        {
            if (_platformSpecificIds.ContainsKey(Application.platform))
            {
                return _platformSpecificIds[Application.platform];
            }
            return GetItemId();
        }

        /// <summary>
        /// An id counts as present if the catalog has it as a bundle, a consumable or an item.
        /// </summary>
        private bool ContainsItem(string itemId ,PurchaseDescription description)
        {
            if (description.ContainsBundle(itemId) || description.ContainsConsumable(itemId) || description.ContainsItem(itemId))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks bundle, then consumable, then item, so an id found in more than one is returned
        /// as the bundle. Returns null when the id is found in none.
        /// </summary>
        private ItemDescription GetItem(string itemId , PurchaseDescription description)
        {
            if (description.ContainsBundle(itemId))
            {
                return description.GetBundle(itemId);
            }
            if (description.ContainsConsumable(itemId))
            {
                return description.GetConsumable(itemId);
            }
            if (description.ContainsItem(itemId))
            {
                return description.GetItem(itemId);
            }

            return null;
        }
        
        #region IPurchasable

        public virtual string GetItemId()
        {
            return _uniqueID;
        }

        public virtual string GetName()
        {
            return _name;
        }

        public virtual PurchaseType GetPurchasableType()
        {
            return PurchaseType.Store;
        }

        /// <summary>
        /// Returns -1 for any currency.
        /// </summary>
        [System.Obsolete("The price of Store must be asked via GTSPurchaseManager")]
        public virtual float GetPrice(Consumable currency)
        {
            return -1;
        }

        [System.Obsolete("The price of Store must be asked via GTSPurchaseManager")]
        public virtual Dictionary<Consumable, float> GetPrices()
        {
            return new Dictionary<Consumable, float>();
        }

        public virtual uint GetNeededLevel()
        {
            return _levelNeeded;
        }

        /// <summary>
        /// Store entries report no build delay.
        /// </summary>
        public virtual float GetBuildDelay()
        {
            return 0;
        }

        public virtual bool IsInstantRewards()
        {
            return _instantRewards;
        }

        public virtual ConsumableState GetConsumableState()
        {
            return _consumableState;
        }

        /// <summary>
        /// Returns true if purchased Item can be placed in a character inventory
        /// </summary>
        public virtual bool PlaceInInventory()
        {
            return true;
        }


        #endregion IPurchasable

    }
}
