/*
 * Serializable description of a purchasable item: name and id, type, rewards, level and VIP
 * requirements, build delay, flags, image paths, purchase actions and per-platform price rules.
 * Prices live in a dictionary keyed by RuntimePlatform that the constructor seeds with Android and
 * IPhonePlayer entries. Price reads use the IPhonePlayer rule on iPhone or tvOS and the Android
 * rule on every other platform. The add methods keep at most one reward per Consumable type, using
 * the private GetReward lookup. Equals compares the fields one by one, including price rules,
 * rewards in order and purchase actions.
 */
using Drasario.Common;
using Drasario.Core;
using Drasario.Core.Purchase;
using Drasario.Serialization;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Purchase
{
    [Serializable]
    public class ItemDescription : IPurchasable, IUniqueStr
    {
        [DtdSerializeField, HideInInspector]
        protected string _name = "No-name";

        [DtdSerializeField, HideInInspector]
        protected string _uniqueID = "";

        /// <summary>
        /// The price methods index only the Android and IPhonePlayer keys, so data missing either
        /// key makes those lookups throw KeyNotFoundException.
        /// </summary>
        [DtdSerializeField, HideInInspector]
        protected System.Collections.Generic.Dictionary<RuntimePlatform, PriceRule> _priceRules =
            new System.Collections.Generic.Dictionary<RuntimePlatform, PriceRule>();

        /// <summary>Type of the item.</summary>
        [DtdSerializeField, HideInInspector]
        protected PurchaseType _type;

        /// <summary>
        /// Order matters, because Equals compares rewards by index.
        /// </summary>
        [DtdSerializeField, HideInInspector]
        protected List<Reward> _rewards = new List<Reward>();

        /// <summary>Minimum player level needed to purchase this item.</summary>
        [DtdSerializeField, HideInInspector]
        protected uint _levelNeeded;

        /// <summary>Minimum player VIP/Cash level needed to purchase this item.</summary>
        [DtdSerializeField, HideInInspector]
        protected uint _neededVIPLevel;

        /// <summary>Gets the delay before an item is built or bought.</summary>
        /// <remarks>Not used in standard conditions</remarks>
        [DtdSerializeField, HideInInspector]
        protected float _buildDelay;

        [DtdSerializeField, HideInInspector]
        protected ConsumableState _consumableState;

        [DtdSerializeField, HideInInspector]
        protected bool _showInCashShop;

        [DtdSerializeField, HideInInspector]
        protected bool _instantRewards;

        [DtdSerializeField, HideInInspector]
        protected List<string> _imagesPath = new List<string>();

        /// <summary>
        /// Defaults to true, unlike the other boolean flags.
        /// </summary>
        [DtdSerializeField, HideInInspector]
        protected bool _placeInInventory = true;

        [DtdSerializeField, HideInInspector]
        protected bool _saveHistory;

        /// <summary>
        /// Has no initializer, so PurchaseActions returns null unless deserialization fills this
        /// list.
        /// </summary>
        [DtdSerializeField, HideInInspector]
        protected List<IPurchaseAction> _purchaseActions;

        /// <summary>
        /// These fold-out states have no DtdSerializeField attribute and are left out of Equals.
        /// </summary>
        protected bool _unfolded = false;
        protected bool _rewardsUnfolded = true;
        protected bool _actionsUnfolded = false;

        public ItemDescription()
        {
            // Seeds one empty rule per platform key, so the indexer lookups in _GetPrices,
            // SetDefaultPrice, HandleCurrency and CheckPricesCoherency find both entries.
            _priceRules.Add(RuntimePlatform.Android, new PriceRule());
            _priceRules.Add(RuntimePlatform.IPhonePlayer, new PriceRule());
        }

        #region Properties

        public string UniqueID
        {
            get => _uniqueID;
            set { _uniqueID = value; }
        }

        public virtual string Name
        {
            get => _name;
            set { _name = value; }
        }

        public PurchaseType Type
        {
            get => _type;
            set { _type = value; }
        }

        /// <summary>Gets rewards of this item.</summary>
        public IList<Reward> Rewards => _rewards.AsReadOnly();

        public uint LevelNeeded
        {
            get => _levelNeeded;
            // Clamps to at least 1: setting 0 stores 1.
            set { _levelNeeded = Math.Max(1u, value); }
        }

        public uint NeededVIPLevel
        {
            get => _neededVIPLevel;
            set { _neededVIPLevel = Math.Max(0u, value); }
        }

        public float BuildDelay
        {
            get => _buildDelay;
            // Negative delays are stored as 0; for example, -2.5 becomes 0.
            set { _buildDelay = Math.Max(0f, value); }
        }

        public ConsumableState ConsumableStateItem
        {
            get => _consumableState;
            set { _consumableState = value; }
        }

        public bool ShowInCashShop
        {
            get => _showInCashShop;
            set { _showInCashShop = value; }
        }

        public bool InstantRewards
        {
            get => _instantRewards;
            set { _instantRewards = value; }
        }

        public bool PlaceInInventoryProp
        {
            get => _placeInInventory;
            set { _placeInInventory = value; }
        }

        public bool SaveHistory
        {
            get => _saveHistory;
            set { _saveHistory = value; }
        }

        /// <summary>
        /// Returns the live list rather than a copy, so callers can change the item's actions; it
        /// can be null.
        /// </summary>
        public List<IPurchaseAction> PurchaseActions => _purchaseActions;

        /// <summary>
        /// Copies the list on every read, so changing the returned array leaves the item untouched.
        /// </summary>
        public string[] ImagesPath => _imagesPath.ToArray();

        #endregion

        #region Properties Prices

        /// <summary>
        /// Gets Prices of this item.
        /// </summary>
        /// <param name="area">Area where to get the prices</param>
        /// <returns>Returns the prices for this item in a certain area</returns>
        public virtual Dictionary<Consumable, float> _GetPrices(PurchaseArea area)
        {
            RuntimePlatform platform = Application.platform;
            // Application.platform is read on each call; iPhone and tvOS share the IPhonePlayer
            // rule.
            if (platform == RuntimePlatform.IPhonePlayer || platform == RuntimePlatform.tvOS)
                return _priceRules[RuntimePlatform.IPhonePlayer].GetPrices(area);

            // Every other platform, including the editor, reads the Android rule. The result is
            // null when that rule tree cannot resolve the area, and otherwise it is the rule's own
            // dictionary, not a copy.
            return _priceRules[RuntimePlatform.Android].GetPrices(area);
        }

        /// <summary>
        /// Initialise price for both Android and iOS
        /// Use this to have the same price without having to change the price on each platform
        /// </summary>
        /// <param name="currency">Currency type of the price</param>
        /// <param name="value">Value of the currency</param>
        public virtual void SetDefaultPrice(Consumable currency, float value)
        {
            // Writes only to the two root rules; nested area rules under them keep their own
            // prices.
            _priceRules[RuntimePlatform.Android].SetPrice(currency, value);
            _priceRules[RuntimePlatform.IPhonePlayer].SetPrice(currency, value);
        }

        //If a currency has prices for all its areas, returns true, otherwise false
        public virtual bool HandleCurrency(Consumable currency)
        {
            // Uses the same platform choice as _GetPrices. It returns true only if the chosen root
            // and every rule nested below it hold a price for the currency.
            RuntimePlatform platform = Application.platform;
            if (platform == RuntimePlatform.IPhonePlayer || platform == RuntimePlatform.tvOS)
                return _priceRules[RuntimePlatform.IPhonePlayer].HandleCurrency(currency);

            return _priceRules[RuntimePlatform.Android].HandleCurrency(currency);
        }

        public virtual bool CheckPricesCoherency()
        {
            // Both platforms must be coherent; the && skips the Android check once the iPhone
            // check fails.
            return _priceRules[RuntimePlatform.IPhonePlayer].CheckCoherency() && _priceRules[RuntimePlatform.Android].CheckCoherency();
        }

        public override bool Equals(object obj)
        {
            // Requires the exact runtime type, so a subclass never equals a plain ItemDescription.
            if (obj == null || GetType() != obj.GetType())
                return false;

            ItemDescription itemDesc = obj as ItemDescription;
            if (_priceRules.Count != itemDesc._priceRules.Count)
                return false;

            foreach (var rule in _priceRules)
            {
                // Rules are matched by platform key, so the dictionary's insertion order does not
                // matter here.
                if (!itemDesc._priceRules.ContainsKey(rule.Key) || !itemDesc._priceRules[rule.Key].Equals(rule.Value))
                    return false;
            }

            if (_rewards.Count != itemDesc._rewards.Count)
                return false;
            // Rewards are compared in list order, so the same rewards in a different order compare
            // unequal.
            for (int i = 0; i < _rewards.Count; i++)
            {
                if (!_rewards[i].Equals(itemDesc._rewards[i]))
                    return false;
            }

            // _uniqueID is not among the compared fields, so two items that differ only in id
            // compare equal.
            if (!Name.Equals(itemDesc.Name) ||
                !Type.Equals(itemDesc.Type) ||
                !LevelNeeded.Equals(itemDesc._levelNeeded) ||
                !NeededVIPLevel.Equals(itemDesc.NeededVIPLevel) ||
                !_buildDelay.Equals(itemDesc._buildDelay) ||
                !_consumableState.Equals(itemDesc._consumableState) ||
                !_instantRewards.Equals(itemDesc._instantRewards) ||
                !_showInCashShop.Equals(itemDesc._showInCashShop) ||
                !_placeInInventory.Equals(itemDesc._placeInInventory) ||
                !_saveHistory.Equals(itemDesc._saveHistory) ||
                !Utils.Equals<string>(_imagesPath, itemDesc._imagesPath) ||
                !ListExtensions.DtdEquals((IList<IPurchaseAction>)_purchaseActions, (IList<IPurchaseAction>)itemDesc._purchaseActions))
                return false;

            return true;
        }


        public override int GetHashCode()
        {
            return base.GetHashCode();
        }


        #endregion

        #region Modifyers
        /// <summary>Does this item contains given currency ?</summary>
        /// <param name="type">The currency to check.</param>
        public virtual bool ContainsReward(Consumable type)
        {
            // Linear scan that stops at the first reward of the matching type.
            for (int i = 0; i < _rewards.Count; ++i)
            {
                if (_rewards[i].Type == type)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Removes all rewards from item.</summary>
        public virtual void ClearRewards()
        {
            _rewards.Clear();
        }

        /// <summary>Adds a reward to this item.</summary>
        /// <param name="type">Type of reward.</param>
        /// <param name="value">Value of this reward.</param>
        public virtual void AddReward(Consumable type, int value)
        {
            // An existing reward of that type gets its Value overwritten instead of a second entry
            // being added; for example, AddReward(t, 5) then AddReward(t, 8) leaves one reward
            // with value 8.
            if (!ContainsReward(type))
            {
                _rewards.Add(new Reward(type, value));
            }
            else
            {
                GetReward(type).Value = value;
            }
        }

        /// <summary>Adds a reward to this item.</summary>
        /// <param name="reward">Reward to add</param>
        public virtual void AddReward(Reward reward)
        {
            // Unlike the overload that takes a value, a duplicate type is logged as an error and
            // the existing reward stays unchanged.
            if (!ContainsReward(reward.Type))
            {
                _rewards.Add(reward);
            }
            else
            {
                Drasario.Common.Logger.LogError(GetType().Name, "Cannot add an existing type of reward : " + reward.Type.ToString());
            }
        }

        /// <summary>Removes a reward to this item.</summary>
        /// <param name="type">Type of needToSelect to remove.</param>
        public virtual void RemoveReward(Consumable type)
        {
            // The ContainsReward check means GetReward below never returns null here.
            if (ContainsReward(type))
            {
                var rw = GetReward(type);
                _rewards.Remove(rw);
            }
        }

        /// <summary>
        /// Returns the first reward of the given type, or null if there is none; every caller
        /// checks ContainsReward first.
        /// </summary>
        Reward GetReward(Consumable type)
        {
            for (int i = 0; i < _rewards.Count; ++i)
            {
                if (_rewards[i].Type == type)
                {
                    return _rewards[i];
                }
            }

            return null;
        }

        #endregion

        #region Get
        /// <summary>
        /// These getters return the raw fields, the same values the matching properties expose.
        /// </summary>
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
            return _type;
        }

        public virtual uint GetNeededLevel()
        {
            return _levelNeeded;
        }

        public virtual float GetBuildDelay()
        {
            return _buildDelay;
        }

        public virtual bool IsInstantRewards()
        {
            return _instantRewards;
        }

        public virtual ConsumableState GetConsumableState()
        {
            return _consumableState;
        }

        public virtual bool PlaceInInventory()
        {
            return _placeInInventory;
        }
        #endregion
    }
}
