/*
 * Holds a purchase catalogue and answers price, reward, level, build-delay, inventory and state
 * queries about its entries by id. Items, bundles, consumables and stores live in dictionaries
 * keyed by id, while custom entries sit in a list. GetItemIncludingSpecialized searches items,
 * bundles, consumables and customs in that order, and the id queries other than GetPrices then try
 * stores. When PurchaseModifiersDescription reports an entry as modified, its base value goes
 * through the attached IPurchaseModifier together with a caller-supplied input. Add methods insert
 * a default entry only for a new id, and unknown ids log an error and return a per-query fallback.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Drasario.Core.FileSystem;
using Drasario.Common;
using Drasario.Serialization;
using Drasario.Core;
using Drasario.Core.Purchase;

using Logger = Drasario.Common.Logger;

#endregion // Using Directives


namespace Purchase
{
	[Serializable]
	public class PurchaseDescription : IDescription
	{
		#region Properties

		public int UniqueID
		{
			get { return _uniqueID; }
			set { _uniqueID = value; }
		}

		/// <summary>
		/// Each get copies the dictionary values into a new read-only list, so later Add or Remove
		/// calls do not change a list already returned. CustomDescriptions instead wraps the live
		/// list, so it reflects later changes.
		/// </summary>
		public IList<ItemDescription>					Items				=> new List<ItemDescription>(_itemDescriptionsDico.Values).AsReadOnly();
		public IList<BundleDescription>					Bundles				=> new List<BundleDescription>(_bundleDescriptionsDico.Values).AsReadOnly();
		public IList<ConsumableDescription>				Consumables			=> new List<ConsumableDescription>(_consumableDescriptionsDico.Values).AsReadOnly();
		public IList<CustomDescription>					CustomDescriptions	=> _customDescriptions.AsReadOnly();
		public IList<StoreDescription>					StoreDescriptions	=> new List<StoreDescription>(_storeDescriptionsDico.Values).AsReadOnly();
		public PurchaseModifierDescription				PurchaseModifiersDescription => _purchaseModifiersDescription;
		public ConsumableHardConversionDescription		ConsumableConversionDescription => _consumableConversionDescription;

		#endregion // Properties

		#region Fields

		[DtdSerializeField]
		string							_name = string.Empty;

		/// <summary>
		/// Stays int.MaxValue unless the int constructor or the setter assigns an id.
		/// </summary>
		[DtdSerializeField][HideInInspector]
		private int						_uniqueID							= int.MaxValue;
		[DtdSerializeField][HideInInspector]
		private	PurchaseModifierDescription					_purchaseModifiersDescription		= new PurchaseModifierDescription();
		[DtdSerializeField][HideInInspector]
		private	ConsumableHardConversionDescription         _consumableConversionDescription    = new ConsumableHardConversionDescription();
		//For history
		[DtdSerializeField][HideInInspector][Obsolete]
		private List<ItemDescription>					_itemDescriptions					= new List<ItemDescription>();
		[DtdSerializeField][HideInInspector][Obsolete]
		private List<BundleDescription>					_bundleDescriptions					= new List<BundleDescription>();
		[DtdSerializeField][HideInInspector][Obsolete]
		private List<ConsumableDescription>				_consumableDescriptions				= new List<ConsumableDescription>();
		[DtdSerializeField][HideInInspector][Obsolete]
		private List<StoreDescription>			        _storeDescriptions	                = new List<StoreDescription>();

		/// <summary>
		/// Each key is the entry's UniqueID at the moment an Add method inserted it; lookups,
		/// Contains and Remove all go through these keys.
		/// </summary>
		[DtdSerializeField][HideInInspector]
		private Dictionary<string, ItemDescription>					_itemDescriptionsDico				 = new Dictionary<string, ItemDescription>();
		[DtdSerializeField][HideInInspector]
		private Dictionary<string, BundleDescription>				_bundleDescriptionsDico				 = new Dictionary<string, BundleDescription>();
		[DtdSerializeField][HideInInspector]
		private Dictionary<string, ConsumableDescription>			_consumableDescriptionsDico			 = new Dictionary<string, ConsumableDescription>();
		[DtdSerializeField][HideInInspector]
		private Dictionary<string, StoreDescription>				_storeDescriptionsDico				 = new Dictionary<string, StoreDescription>();
		/// <summary>
		/// Customs are found by linear search on UniqueID; the list itself allows two entries with
		/// one id, and AddCustom checks for that before adding.
		/// </summary>
		[DtdSerializeField][HideInInspector]
		private List<CustomDescription>								_customDescriptions					 = new List<CustomDescription>();

		#endregion // Fields

		#region Constructor

		public PurchaseDescription()
		{
		}

		public PurchaseDescription(int uniqueId)
		{
			_uniqueID = uniqueId;
		}

		#endregion // Constructor

		#region Methods

		/// <summary>
		/// Searches items and their specialised kinds first, then stores; returns null and logs an
		/// error when neither holds the id.
		/// </summary>
		public IPurchasable GetPurchasable(string itemId)
        {
			IPurchasable result = GetItemIncludingSpecialized(itemId);
			if (result == null)
			{
                result = GetStore(itemId);
                if(result == null)
                {
                    Logger.LogError(GetType().Name, "Cannot find a bundle or an item with this id : " + itemId);
                }
			}
			return result;
        }

		public bool ContainsPurchasable(string itemId)
        {
            // Also covers customs and stores, but unlike GetPurchasable it logs nothing on a miss.
            return ContainsItem(itemId) || ContainsBundle(itemId) || ContainsConsumable(itemId) || ContainsCustom(itemId) || ContainsStore(itemId);
        }

		public float GetPrice(string itemId, Consumable consumable, float input = 0, PurchaseArea area = PurchaseArea.World)
        {
            // When the entry is modified, GetPrices returns only the currency chosen by the
            // modifier, so asking for any other currency then gives -1.
            Dictionary<Consumable, float> prices = GetPrices(itemId, input, area);
            if(!prices.ContainsKey(consumable))
            {
                return -1;
            }
            return prices[consumable];
        }

        /// <summary>
        /// Base prices come from the entry's own rules for the given area. Unless dontModify is
        /// set, they then pass through the attached modifier with input; with dontModify, input is
        /// ignored.
        /// </summary>
        public Dictionary<Consumable, float> GetPrices(string itemId, float input = 0, PurchaseArea area = PurchaseArea.World, bool dontModify = false)
        {
            Dictionary<Consumable, float> prices = null;

            IPurchasable item = null;
            // Stores are not searched here, so a store id takes the not-found path.
            ItemDescription itemDescription = GetItemIncludingSpecialized(itemId);
            if (itemDescription == null)
            {
                // Unknown ids yield a single infinite Gold price rather than null, so callers can
                // still index the result by Gold.
                Logger.LogError(GetType().Name, "Cannot find a bundle or an item with this id : " + itemId);
                prices = new Dictionary<Consumable, float>();
                prices.Add(Consumable.Gold, float.PositiveInfinity);
                return prices;
            }

            prices = itemDescription._GetPrices(area);
            item = itemDescription;

            if (!dontModify && PurchaseModifiersDescription.IsModified(item))
            {
                IPurchaseModifier purchaseModifier = PurchaseModifiersDescription.GetModifier(item);
                prices = ModifyPrices(prices, purchaseModifier, input);
            }

            return prices;
        }

        Dictionary<Consumable, float> ModifyPrices(Dictionary<Consumable, float> prices, IPurchaseModifier purchaseModifier, float input)
        {
            Dictionary<Consumable, float> outputPrices = new Dictionary<Consumable, float>();
			// The dictionary is flattened into PriceField entries so that the modifier sees every
			// currency at once.
			var tempPrice = new List<PriceField>();

            foreach (var key in new List<Consumable>(prices.Keys))
            {
                PriceField priceField;
                priceField.Value = prices[key];
                priceField.Currency = key;
                tempPrice.Add(priceField);
            }

            // The modifier returns one PriceField, so the output always holds exactly one
            // currency; two input currencies still produce a one-entry dictionary.
            var modified = purchaseModifier.ModifyPrice(tempPrice, input);
            outputPrices.Add(modified.Currency, modified.Value);

            return outputPrices;
        }

        public Reward GetReward(string itemId, Consumable type, float input = 0)
        {
            // A null from GetRewards means the id was not found, and that miss has already been
            // logged.
            IList<Reward> rewards = GetRewards(itemId, input);
            if (rewards == null)
            {
                return null;
            }

            // Returns the first reward of the requested type; later rewards of the same type are
            // never reached.
            for (int i = 0; i < rewards.Count; i++)
            {
                if(rewards[i].Type == type)
                {
                    return rewards[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Items and their specialised kinds are tried before stores; an unknown id logs and
        /// returns null.
        /// </summary>
        public IList<Reward> GetRewards(string itemId, float input = 0)
        {
            IList<Reward> rewards = null;

            IPurchasable itemReference = null;
            ItemDescription itemDescription = GetItemIncludingSpecialized(itemId);
            if(itemDescription != null)
            {
                // Unmodified entries hand back the description's own list, not a copy.
                rewards = itemDescription.Rewards;
                itemReference = itemDescription;
            }
            else
            {
                StoreDescription storeDescription = GetStore(itemId);
                if (storeDescription != null)
                {
                    rewards = storeDescription.Rewards;
                    itemReference = storeDescription;
                }
                else
                {
                    Logger.LogError(GetType().Name, "Cannot find a bundle or an item with this id : " + itemId);
                }
            }

			// itemReference is null only when rewards is null, so the && keeps IsModified from
			// ever receiving null here.
			if (rewards != null && PurchaseModifiersDescription.IsModified(itemReference))
			{
				IPurchaseModifier purchaseModifier = PurchaseModifiersDescription.GetModifier(itemReference);

				List<Reward> modifiedRewards = new List<Reward>();
				for (int i = 0; i < rewards.Count; i++)
				{
					// A fresh Reward is built for each entry, so the modifier's result never
					// overwrites the description's stored values.
					Reward reward = new Reward(rewards[i].Type, rewards[i].Value);
					// The cast truncates toward zero, so a modified value of 7.9 becomes 7.
					reward.Value = (int)purchaseModifier.ModifyReward(reward.Value, input);
					modifiedRewards.Add(reward);
				}

				return modifiedRewards;
			}

			return rewards;
        }

        public bool IsInstantRewards(string itemId)
        {
            ItemDescription itemDescription = GetItemIncludingSpecialized(itemId);
            if (itemDescription != null)
            {
                return itemDescription.IsInstantRewards();
            }
            else
            {
                StoreDescription storeDescription = GetStore(itemId);
                if (storeDescription != null)
                {
                    return storeDescription.IsInstantRewards();
                }
                else
                {
                    Logger.LogError(GetType().Name, "Cannot find an item with this id : " + itemId);
                    return false;
                }
            }
        }

        public uint GetLevelNeeded(string itemId, float input = 0)
        {
            // Stays 0 for unknown ids, which also skips the modifier branch below.
            uint level = 0;
            IPurchasable itemReference = null;
            ItemDescription itemDescription = GetItemIncludingSpecialized(itemId);
            if(itemDescription != null)
            {
                level = itemDescription.LevelNeeded;
                itemReference = itemDescription;
            }
            else
            {
                StoreDescription storeDescription = GetStore(itemId);
                if (storeDescription != null)
                {
                    level = storeDescription.LevelNeeded;
                    itemReference = storeDescription;
                }
                else
                {
                    Logger.LogError(GetType().Name, "Cannot find a bundle or an item with this id : " + itemId);
                }
            }
            
            // A level of 0 is never modified, so entries without a requirement stay at 0 whatever
            // the input.
            if(level > 0 && PurchaseModifiersDescription.IsModified(itemReference))
            {
                IPurchaseModifier purchaseModifier = PurchaseModifiersDescription.GetModifier(itemReference);
                return (uint)purchaseModifier.ModifyNeededLevel(level, input);
            } 
            return level;
        }

        /// <summary>
        /// Looks for the input at which the modified level requirement first exceeds playerLevel.
        /// </summary>
        public float GetMaxInputForGivenLevel(string itemId, uint playerLevel, float inputMaxLimit = float.MaxValue, float precision = 1f)
        {
            uint level = 0;
            IPurchasable itemReference = null;
            ItemDescription itemDescription = GetItemIncludingSpecialized(itemId);
            if (itemDescription != null)
            {
                level = itemDescription.LevelNeeded;
                itemReference = itemDescription;
            }
            else
            {
                StoreDescription storeDescription = GetStore(itemId);
                if (storeDescription != null)
                {
                    level = storeDescription.LevelNeeded;
                    itemReference = storeDescription;
                }
                else
                {
                    Logger.LogError(GetType().Name, "Cannot find a bundle or an item with this id : " + itemId);
                }
            }

            if (level > 0 && PurchaseModifiersDescription.IsModified(itemReference))
            {
                float result = 0f;
                IPurchaseModifier purchaseModifier = PurchaseModifiersDescription.GetModifier(itemReference);
                // Steps the input up from 0 by precision while the modified level still fits
                // playerLevel and the input has not passed inputMaxLimit; precision must be
                // positive or the loop never advances. Example: with precision 1, levels 2, 3, 4,
                // 6 at inputs 0..3 and playerLevel 5, the loop returns 3, the first input that
                // fails.
                while (purchaseModifier.ModifyNeededLevel(level, result) <= playerLevel && result <= inputMaxLimit)
                {
                    result += precision;
                }
                return result;
            }
            // Unmodified entries, unknown ids and entries needing level 0 impose no input limit,
            // reported as positive infinity.
            return float.PositiveInfinity;
        }

        public float GetBuildDelay(string itemId, float input = 0f)
        {
            float buildDelay = 0f;
            IPurchasable itemReference = null;
            ItemDescription itemDescription = GetItemIncludingSpecialized(itemId);

            if (itemDescription != null)
            {
                buildDelay = itemDescription.BuildDelay;
                itemReference = itemDescription;
            }
            else
            {
                StoreDescription storeDescription = GetStore(itemId);
                if (storeDescription != null)
                {
                    // Stores always have zero build delay, so the modifier branch below never runs
                    // for them.
                    buildDelay = 0f;
                    itemReference = storeDescription;
                }
                else
                {
                    Logger.LogError(GetType().Name, "Cannot find a bundle or an item with this id : " + itemId);
                }
            }

            if (buildDelay > 0 && PurchaseModifiersDescription.IsModified(itemReference))
            {
                IPurchaseModifier purchaseModifier = PurchaseModifiersDescription.GetModifier(itemReference);
                buildDelay = purchaseModifier.ModifyBuildDelay(buildDelay, input);
            }

            return buildDelay;
        }

        public ConsumableState GetConsumableState(string itemId)
        {
            ItemDescription itemDescription = GetItemIncludingSpecialized(itemId);

            if (itemDescription != null)
            {
                return itemDescription.ConsumableStateItem;
            }
            else
            {
                StoreDescription storeDescription = GetStore(itemId);
                if (storeDescription != null)
                {
                    return storeDescription.ConsumableStateItem;
                }
                else
                {
                    Logger.LogError(GetType().Name, "Cannot find an item with this id : " + itemId);
                }
            }
            // Unknown ids fall back to Consumable.
            return ConsumableState.Consumable;
        }

        public bool PlaceInInventory(string itemId)
        {
            ItemDescription itemDescription = GetItemIncludingSpecialized(itemId);
            if (itemDescription != null)
            {
                // Items expose inventory placement through a property and stores through a method;
                // unknown ids return false after logging.
                return itemDescription.PlaceInInventoryProp;
            }
            else
            {

                StoreDescription storeDescription = GetStore(itemId);
                if(storeDescription != null)
                {
                    return storeDescription.PlaceInInventory();
                }
                else
                {
                    Logger.LogError(GetType().Name, "Cannot find an item with this id : " + itemId);
                }
            }
            return false;
        }

        public ModifierInputType GetModifierInput(string itemId)
        {
            // GetPurchasable already logs an unknown id, so a miss is logged twice before falling
            // back to ItemCount.
            IPurchasable purchasable = GetPurchasable(itemId);
            if(purchasable != null)
            {
                if (PurchaseModifiersDescription.IsModified(purchasable))
                {
                    return PurchaseModifiersDescription.GetModifier(purchasable).InputType;
                }
                else
                {
                    // Unmodified entries report ItemCount, the same value returned for unknown
                    // ids.
                    return ModifierInputType.ItemCount;
                }
            }
            Logger.LogError(GetType().Name, "Cannot find a bundle or an item with this id : " + itemId);
            return ModifierInputType.ItemCount;
        }

        public bool CheckPriceCoherency()
        {
            // Stops at the first item whose prices fail the check and returns false, so later
            // entries are neither checked nor logged.
            foreach (ItemDescription itemPrice in _itemDescriptionsDico.Values)
            {
                if (!itemPrice.CheckPricesCoherency())
                {
                    var text = new string[] { itemPrice.Type.ToString(), ".", itemPrice.Name, "[",
                    itemPrice.UniqueID.ToString(), "] has incorrect price coherency. Some rules may be missing currencies." };
                    Logger.LogError(GetType().Name, string.Concat(text));
                    return false;
                }
            }

            foreach (var itemPrice in _consumableDescriptionsDico.Values)
            {
                if (!itemPrice.CheckPricesCoherency())
                {
                    Logger.LogError(GetType().Name, "consumablePack[" + itemPrice.UniqueID + "] has incorrect price coherency. Some rules may be missing currencies.");

                    return false;
                }
            }

            // Reached only when every item and consumable passed. Each bundle is handed to
            // CheckItemsConsistency with this catalogue, but that call does not change the return
            // value.
            foreach (BundleDescription bundleDescription in _bundleDescriptionsDico.Values)
            {
                bundleDescription.CheckItemsConsistency(this);
            }

            return true;
        }

        public List<IPurchasable> GetPurchasableItems()
        {
            // Collections are appended in this order: bundles, consumables, items, stores; customs
            // are not included.
            List<IPurchasable> list = new List<IPurchasable>();
            foreach (BundleDescription current in _bundleDescriptionsDico.Values)
            {
                list.Add(current);
            }
            foreach (ConsumableDescription current2 in _consumableDescriptionsDico.Values)
            {
                list.Add(current2);
            }
            foreach (ItemDescription current3 in _itemDescriptionsDico.Values)
            {
                list.Add(current3);
            }
            foreach (StoreDescription current4 in _storeDescriptionsDico.Values)
            {
                list.Add(current4);
            }

            return list;
        }

        // Set/Get
        public void AddBundle(string bundleId)
        {
            if (!ContainsBundle(bundleId))
            {
                // A new bundle starts with one Item reward of 0, a default Dollar price of 0 and
                // inventory placement; an existing id leaves the current bundle untouched.
                BundleDescription bundleDesc = new BundleDescription {
                    UniqueID = bundleId,
                    Name = "Bundle[" + bundleId + "]"
                };

                bundleDesc.AddReward(Consumable.Item, 0);
                bundleDesc.SetDefaultPrice(Consumable.Dollar, 0f);
                bundleDesc.PlaceInInventoryProp = true;
                _bundleDescriptionsDico.Add(bundleDesc.UniqueID, bundleDesc);
            }
        }

        public void RemoveBundle(string bundleId)
        {
            if (ContainsBundle(bundleId))
            {
                _bundleDescriptionsDico.Remove(bundleId);
            }
        }

        //Don't use these functions on itemDescription!
        public bool    ContainsBundle(string bundleId)
        {
            return _bundleDescriptionsDico.ContainsKey(bundleId);
        }

        public BundleDescription GetBundle(string bundleId)
        {
            BundleDescription bundleDescription;
            if(_bundleDescriptionsDico.TryGetValue(bundleId, out bundleDescription))
            {
                return bundleDescription;
            }
            return null;
        }

        // Set/Get
        public void AddConsumable(string consumableId)
        {
            if (!ContainsConsumable(consumableId))
            {
                // A new consumable is marked as Consumable and kept out of the inventory.
                ConsumableDescription consumableDescription = new ConsumableDescription
                {
                    UniqueID = consumableId,
                    Name = "Consumable[" + consumableId + "]",
                    ConsumableStateItem = ConsumableState.Consumable,
                    PlaceInInventoryProp = false
                };

                _consumableDescriptionsDico.Add(consumableDescription.UniqueID, consumableDescription);
            }
        }

        public void RemoveConsumable(string consumableId)
        {
            if (ContainsConsumable(consumableId))
            {
                _consumableDescriptionsDico.Remove(consumableId);
            }
        }

        //Don't use these functions on itemDescription!
        public bool ContainsConsumable(string consumableId)
        {
            return _consumableDescriptionsDico.ContainsKey(consumableId);
        }

        public ConsumableDescription GetConsumable(string consumableId)
        {
            ConsumableDescription consumableDescription;
            if (_consumableDescriptionsDico.TryGetValue(consumableId, out consumableDescription))
            {
                return consumableDescription;
            }
            return null;
        }

        public ItemDescription GetItemDescription(IPurchasable purchasable)
        {
            // Only the plain item dictionary is searched, so a bundle, consumable or custom id
            // returns null here.
            return GetItem(purchasable.GetItemId());
        }

        public ItemDescription GetItem(string itemId)
        {
            ItemDescription itemDescription;
            if (_itemDescriptionsDico.TryGetValue(itemId, out itemDescription))
            {
                return itemDescription;
            }
            return null;
        }

        public bool ContainsItem(string itemId)
        {
            return _itemDescriptionsDico.ContainsKey(itemId);
        }

        public void AddItem(string itemId)
        {
            if (!ContainsItem(itemId))
            {
                // A new item carries only its id; every other setting keeps ItemDescription's
                // defaults.
                var itemDescription = new ItemDescription
                {
                    UniqueID = itemId
                };
                _itemDescriptionsDico.Add(itemDescription.UniqueID, itemDescription);

            }
        }

        public void RemoveItem(string itemId)
        {
            if (ContainsItem(itemId))
            {
                _itemDescriptionsDico.Remove(itemId);
            }
        }

        public void Sort()
        {
            // Orders entries by Name using culture-sensitive string comparison; a null Name on the
            // entry being compared from throws.
            _itemDescriptionsDico.Sort((item1, item2) => {
                return item1.Value.Name.CompareTo(item2.Value.Name);
            });
        }

        /// <summary>
        /// The first hit wins, so an id present in two collections resolves to the one searched
        /// earlier. Bundles, consumables and customs are assignable to ItemDescription, which lets
        /// one variable hold any of them.
        /// </summary>
        private ItemDescription GetItemIncludingSpecialized(string itemId)
        {
            ItemDescription itemDescription = GetItem(itemId);
            if (itemDescription == null)
            {
                itemDescription = GetBundle(itemId);
                if (itemDescription == null)
                {
                    itemDescription = GetConsumable(itemId);
                    if (itemDescription == null)
                    {
                        itemDescription = GetCustom(itemId);
                    }
                }
            }
            return itemDescription;
        }

        public StoreDescription GetStore(IPurchasable purchasable)
        {
            // Looks up by the purchasable's item id, so any IPurchasable whose id matches a store
            // key resolves to that store.
            return GetStore(purchasable.GetItemId());
        }

        public StoreDescription GetStore(string storeId)
        {
            StoreDescription itemDescription;
            if (_storeDescriptionsDico.TryGetValue(storeId, out itemDescription))
            {
                return itemDescription;
            }
            return null;
        }

        public bool ContainsStore(string storId)
        {
            return _storeDescriptionsDico.ContainsKey(storId);
        }
        
        public void AddStore(string storeId)
        {
            if (!ContainsStore(storeId))
            {
                var itemDescription = new StoreDescription
                {
                    UniqueID = storeId
                };
                _storeDescriptionsDico.Add(itemDescription.UniqueID, itemDescription);
            }
        }

        public void RemoveStore(string storeId)
        {
            if (ContainsStore(storeId))
            {
               _storeDescriptionsDico.Remove(storeId);
            }
        }

        // 自定义内购
        public void AddCustom(CustomPurchaseType customType, string customId)
        {
            // Uniqueness is checked by id only; the per-type limit lives in CanCreateCustom, which
            // this method does not call.
            if (!ContainsCustom(customId))
            {
                CustomDescription custom = CustomDescriptionFactory.InstantiateFromType(customType);
                // When the factory returns null for a type, nothing is added.
                if (custom == null)
                {
                    return;
                }
                custom.UniqueID = customId;
                custom.Name = "Custom[" + customId + "]";
                custom.PlaceInInventoryProp = false;
                _customDescriptions.Add(custom);
            }
        }
        public void RemoveCustom(string customId)
        {
            if (ContainsCustom(customId))
            {
                // Removes every entry with the id, not just the first one.
                _customDescriptions.RemoveAll(custom => custom.UniqueID == customId);
            }
        }

        //Don't use these functions on itemDescription!
        public bool ContainsCustom(string customId)
        {
            return _customDescriptions.Exists(custom => custom.UniqueID == customId);
        }

        public CustomDescription GetCustom(string customId)
        {
            // Linear search that returns the first entry with the id, or null.
            return _customDescriptions.Find(custom => custom.UniqueID == customId);
        }

        public CustomDescription[] GetCustoms(CustomPurchaseType customType)
        {
            return _customDescriptions.FindAll(custom => custom.CustomType == customType).ToArray();
        }

        public T[] GetCustoms<T>() where T: CustomDescription
        {
            // Matches the exact runtime type, so subclasses of T are left out.
            var list = _customDescriptions.FindAll(custom => custom.GetType() == typeof(T));

            T[] result = new T[list.Count];
            for (var i = 0; i < list.Count; i++)
            {
                result[i] = list[i] as T;
            }
            return result;
        }

        public T[] GetCustoms<T>(int segregationFlag) where T : CustomDescription
        {
            var bitArray = new BitArray(segregationFlag);
            // Besides matching T exactly, each entry must accept, through MatchSegregation, the
            // BitArray built from segregationFlag.
            var list = _customDescriptions.FindAll(custom => custom.GetType() == typeof(T) && custom.MatchSegregation(bitArray));

            T[] result = new T[list.Count];
            for (var i = 0; i < list.Count; i++)
            {
                result[i] = list[i] as T;
            }
            return result;
        }

        public T GetCustom<T>(int segregationFlag) where T: CustomDescription
        {
            var bitArray = new BitArray(segregationFlag);
            // Returns the first entry meeting both conditions, or null.
            return _customDescriptions.Find(custom => custom.GetType() == typeof(T) && custom.MatchSegregation(bitArray)) as T;
        }

        public CustomDescription GetCustom(CustomPurchaseType customType)
        {
            // Returns the first entry of that custom type in list order, or null.
            return _customDescriptions.Find(custom => custom.CustomType == customType);
        }
        public T GetCustom<T>() where T : CustomDescription
        {
            for (int i = 0; i < _customDescriptions.Count; i++)
            {
                // Exact type match as in GetCustoms<T>; the first match in list order is returned.
                if (_customDescriptions[i].GetType() == typeof(T))
                {
                    return _customDescriptions[i] as T;
                }
            }

            return null;
        }

        public bool ContainsCustom(CustomPurchaseType customType)
        {
            return _customDescriptions.Exists(custom => custom.CustomType == customType);
        }

        public bool CanCreateCustom(CustomPurchaseType customType)
        {
            // True when the type's numeric value is not 0 and either no entry of this type exists
            // or the factory does not mark the type as unique. For example, a unique type that is
            // already present gives false.
            return (!ContainsCustom(customType) || !CustomDescriptionFactory.IsUnique(customType)) && (int)customType != 0;
        }

        #endregion // Methods
    }
}
