/*
 * A store item contract. It carries identity and store type, localized display strings, the
 * local-currency price as a decimal, a receipt, rewards, discount state and a replacement item, a
 * link to an in-game purchase, image paths, and per-consumable prices from GetPrices. Purchasable,
 * ImagesPath and DiscountReplaceItem are settable.
 */
using System.Collections.Generic;

namespace Store
{
    public interface IGTSStoreItem
    {
        string Id { get; }
        GTSStoreType StoreType { get; }
        string Name { get; }
        string LocalizedPriceString { get; }
        string LocalizedTitle { get; }
        string LocalizedDescription { get; }
        string IsoCurrencySymbol { get; }
        decimal PriceInLocalCurrency { get; }
        string LocalId { get; }
        string Receipt { get; }
        IList<Reward> Rewards { get; }
        bool IsDiscounted { get; }
        Drasario.Core.Purchase.PurchaseType InGamePurchaseType { get; }
        bool ShowInCashShop { get; }
        Drasario.Core.Purchase.IPurchasable Purchasable { get; set; }
        string[] ImagesPath { get; set; }
        GTSStoreItem DiscountReplaceItem { get; set; }
        Dictionary<global::Purchase.Consumable, float> GetPrices();
        void UpdatePrice();
    }
}
