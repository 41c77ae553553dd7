/*
 * Store item wrapper that forwards every property and method to an inner IGTSStoreItem. The
 * constructor always creates that inner item as a GTSStoreItem_Local from the purchasable, the
 * cash shop flag and the image paths. Setters write through, so changing Purchasable, ImagesPath
 * or DiscountReplaceItem here changes the inner item that all getters read.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Common;
using Drasario.Core.Purchase;
using Drasario.Store;

using Store.Internal;
using Store.Internal.Local;

namespace Store
{
    public class GTSStoreItem : IGTSStoreItem
	{
		/// <summary>
		/// Set once in the constructor and never null afterwards, so the forwarding members need no
		/// null checks.
		/// </summary>
		private IGTSStoreItem _internalStoreItem;

		// Properties
		public string Id
		{
			get { return _internalStoreItem.Id; }
		}

		public GTSStoreType StoreType
		{
			get { return _internalStoreItem.StoreType; }
		}

		public string Name
		{
			get { return _internalStoreItem.Name; }
		}

		public string LocalizedPriceString
		{
			get { return _internalStoreItem.LocalizedPriceString; }
		}

		public string LocalizedTitle
		{
			get { return _internalStoreItem.LocalizedTitle; }
		}

        public string LocalizedDescription
		{
			get { return _internalStoreItem.LocalizedDescription; }
		}

		public string IsoCurrencySymbol
		{
			get { return _internalStoreItem.IsoCurrencySymbol; }
		}

        public decimal PriceInLocalCurrency
		{
			get { return _internalStoreItem.PriceInLocalCurrency; }
		}

        public string LocalId
		{
			get { return _internalStoreItem.LocalId; }
		}

		public string Receipt
		{
			get { return _internalStoreItem.Receipt; }
		}

		public IList<Reward> Rewards
		{
			get { return _internalStoreItem.Rewards; }
		}

		public bool IsDiscounted
		{
			// With the local inner item, this is true whenever DiscountReplaceItem is set.
			get { return _internalStoreItem.IsDiscounted; }
		}

		public PurchaseType InGamePurchaseType
		{
			get { return _internalStoreItem.InGamePurchaseType; }
		}

		public bool ShowInCashShop
		{
			get { return _internalStoreItem.ShowInCashShop; }
		}

		/// <summary>
		/// Exposes the inner item itself; changes made through it show up in this wrapper's
		/// getters.
		/// </summary>
		public IGTSStoreItem InternalStoreItem
		{
			get { return _internalStoreItem; }
		}

		public IPurchasable Purchasable
		{
			get { return _internalStoreItem.Purchasable; }
			set { _internalStoreItem.Purchasable = value; }
		}

		public string[] ImagesPath
		{
			get { return _internalStoreItem.ImagesPath; }
			set { _internalStoreItem.ImagesPath = value; }
		}

		public GTSStoreItem DiscountReplaceItem
		{
			get { return _internalStoreItem.DiscountReplaceItem; }
			set { _internalStoreItem.DiscountReplaceItem = value; }
		}

		// Constructors
		public GTSStoreItem(IProduct product, IPurchasable purchasable, bool showInCashShop, string[] imagesPath = null)
		{
			// The inner item is always the local variant, and it receives the purchasable, flag
			// and paths unchanged.
			_internalStoreItem = new GTSStoreItem_Local(purchasable, showInCashShop, imagesPath);
        }

		// Methods
		public Dictionary<Purchase.Consumable, float> GetPrices()
		{
			// Returns whatever the inner item builds; with the local inner item, that is the
			// result of GTSBaseStoreItem.GetPrices.
			return _internalStoreItem.GetPrices();
		}

		public void UpdatePrice()
		{
			_internalStoreItem.UpdatePrice();
		}
	}
}
