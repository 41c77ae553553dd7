/*
 * Local store item that adds nothing to GTSBaseStoreItem; its constructor passes every argument on
 * unchanged.
 */
using Drasario.Core.Purchase;

namespace Store.Internal.Local
{
    public class GTSStoreItem_Local : GTSBaseStoreItem
    {
        // Constructors
        public GTSStoreItem_Local(IPurchasable purchasable, bool showInCashShop, string[] imagesPath = null) : base(purchasable, showInCashShop, imagesPath)
        {
        }
    }
}
