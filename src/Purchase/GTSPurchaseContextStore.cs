/*
 * Purchase context for a store item, always using a count of 1 and instant purchase. Two
 * constructors set it up either for an in-game item, with RealCurrency false, or for a
 * real-currency purchase that also records the currency and the value paid. The context key is the
 * "Store." tag followed by the purchasable's item id.
 */
using Drasario.Store;
using Store;
using Drasario.Core.Events;
using UnityEngine;
using Drasario.Core.Purchase;

namespace Purchase
{
    public class GTSPurchaseContextStore: GTSPurchaseContext
    {
        static readonly string ContextTag = "Store.";
		IGTSStoreItem _storeItem;
        ItemDescription _additionalItem;
        bool _realCurrency = false;
		string _currency = "";
		float _value = 0;

		public IGTSStoreItem StoreItem { get => _storeItem; set => _storeItem = value; }
		public bool RealCurrency { get => _realCurrency; set => _realCurrency = value; }
		public string Currency { get => _currency; set => _currency = value; }
		public float Value { get => _value; set => _value = value; }
		public ItemDescription AdditionalItem { get => _additionalItem; set => _additionalItem = value; }

		/// <summary>
		/// In-game purchase: Currency stays empty and Value stays 0.
		/// </summary>
		public GTSPurchaseContextStore(GTSInGameStoreItem storeItem) : base(storeItem.Purchasable, 1, true)
		{
			_storeItem = storeItem;
			_realCurrency = false;
		}

		/// <summary>
		/// Real-currency purchase: the caller supplies the currency and the value.
		/// </summary>
		public GTSPurchaseContextStore(IGTSStoreItem storeItem, string currency, float value) : base(storeItem.Purchasable, 1, true)
		{
			_storeItem = storeItem;
			_realCurrency = true;
			_currency = currency;
			_value = value;
		}

		/// <summary>
		/// The tag keeps store keys apart from keys produced by the other contexts for the same
		/// purchasable id.
		/// </summary>
		public static string GenerateContext(IGTSStoreItem storeItem)
		{
            return ContextTag + storeItem.Purchasable.GetItemId();
        }  

		public override string GenerateContext()
		{
            return GenerateContext(_storeItem);
        }  
	}
}
