/*
 * In-game store item. Title and description reuse the purchasable's name, price and currency come
 * from protected fields, and the item is always shown in the cash shop.
 */
using Drasario.Core.Purchase;

namespace Store
{
    public class GTSInGameStoreItem : GTSBaseStoreItem
    {
        // Properties
        public override string Id
        {
            get { return (_purchasable != null) ? _purchasable.GetItemId() : ""; }
        }

        public override string Name
        {
            get { return (_purchasable != null) ? _purchasable.GetName() : "No-Name"; }
        }

        public override string LocalizedPriceString
        {
            get
            {
                // decimal.ToString uses the current culture, so 0.1 may print as 0,1; without a
                // purchasable a fixed message is returned.
                if (_purchasable != null)
                    return _priceInLocalCurrency.ToString();
                else
                    return "No Currency Set";
            }
        }

        public override string LocalizedTitle
        {
            get { return Name; }
        }

        public override string LocalizedDescription
        {
            get { return Name; }
        }

        public override string IsoCurrencySymbol
        {
            get { return _isoCurrencySymbol; }
        }

        public override decimal PriceInLocalCurrency
        {
            get { return _priceInLocalCurrency; }
        }

        public override string LocalId
        {
            get { return (_purchasable != null) ? _purchasable.GetItemId() : "No Purchasable To Get Id"; }
        }

        public override string Receipt
        {
            get { return "No Receipt for In Game Items"; }
        }

        // Fields
        protected string _isoCurrencySymbol = "";

        /// <summary>
        /// Starts at 0.1 and no code here changes it, so every in-game item reports that price
        /// unless a subclass writes the field.
        /// </summary>
        protected decimal _priceInLocalCurrency = 0.1M;
        
        // Constructors
        public GTSInGameStoreItem(IPurchasable purchasable, string[] imagesPath) : base(purchasable, true, imagesPath)
        {

        }

        public override void UpdatePrice()
        {

        }
    }
}
