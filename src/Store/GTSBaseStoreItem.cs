/*
 * Store item built around an optional IPurchasable. Id, name, purchase type and store type come
 * from the purchasable, with fixed fallback values when it is null. Price, title, description,
 * currency and receipt return fixed placeholder values here, and subclasses override them. A
 * discount is expressed by pointing at a replacement store item.
 */
using System.Collections.Generic;
using UnityEngine;
using Drasario.Core.Purchase;
using Drasario.Store;

namespace Store
{
	public class GTSBaseStoreItem : IGTSStoreItem
	{
		protected IPurchasable _purchasable;

		private string[] _imagesPath = null;

		protected GTSStoreItem _discountReplaceItem = null;

		private bool _showInCashShop = false;

		// Properties
		public virtual string Id
		{
			// Returns an empty id when there is no purchasable, unlike LocalId, which returns a
			// placeholder message.
			get { return (_purchasable != null) ? _purchasable.GetItemId() : ""; }
		}

        public virtual GTSStoreType StoreType
        {
			get
            {
				if(_purchasable != null)
                {
					// Only consumable purchasables go to the Consumable store; every other type,
					// and a missing purchasable, maps to InGame.
					return _purchasable.GetPurchasableType() != PurchaseType.Consumable ? GTSStoreType.InGame : GTSStoreType.Consumable;
				}

				return GTSStoreType.InGame;
            }
        }

        public string[] ImagesPath
		{
			get { return _imagesPath; }
			set { _imagesPath = value; }
		}

		public virtual string Name
		{
			get { return (_purchasable != null) ? _purchasable.GetName() : "No-Name"; }
		}

		public virtual PurchaseType InGamePurchaseType
		{
			get { return (_purchasable != null) ? _purchasable.GetPurchasableType() : PurchaseType.Default; }
		}

		public virtual string LocalizedPriceString
		{
			get { return "No Currency Set"; }
		}

		public virtual string LocalizedTitle
		{
			get { return "No Title For In Game items"; }
		}

		public virtual string LocalizedDescription
		{
			get { return "No Description For In Game items"; }
		}

		public virtual string IsoCurrencySymbol
		{
			get { return "No Iso Currency For In Game items"; }
		}

		public virtual decimal PriceInLocalCurrency
		{
			// Fixed placeholder price that is not taken from the purchasable.
			get { return 0.1M; }
		}

		public virtual string LocalId
		{
			get { return (_purchasable != null) ? _purchasable.GetItemId() : "No Purchasable To Get Id"; }
		}

		public virtual string Receipt
		{
			get { return "No UnityPurchasing Product To Get Receipt"; }
		}

		public virtual GTSStoreItem DiscountReplaceItem
		{
			get
			{
				return _discountReplaceItem;
			}
			set { _discountReplaceItem = value; }
		}

		public bool ShowInCashShop
		{
			get { return _showInCashShop; }
		}

		public virtual bool IsDiscounted
		{
			// Discounted only means that a replacement item is set; prices are not compared.
			get { return _discountReplaceItem != null; }
		}

		public virtual IList<Reward> Rewards
		{
			// Returns a new empty list on each read, so anything added to it is lost.
			get { return new List<Reward>(); }
		}

		public virtual IPurchasable Purchasable
		{
			get
			{
				return _purchasable;
			}
			set
			{
				_purchasable = value;
			}
		}

		// Constructors
		public GTSBaseStoreItem(IPurchasable purchasable, bool showInCashShop, string[] imagesPath = null)
		{
			_purchasable = purchasable;
			_imagesPath = imagesPath;
            // Cash shop visibility is fixed here; there is no setter.
            _showInCashShop = showInCashShop;
        }

		public Dictionary<Purchase.Consumable, float> GetPrices()
		{
			if (_purchasable != null)
				return null;

			return new Dictionary<Purchase.Consumable, float>();
		}

		/// <summary>
		/// Empty in the base class; subclasses override it.
		/// </summary>
		public virtual void UpdatePrice()
		{

		}
	}
}
