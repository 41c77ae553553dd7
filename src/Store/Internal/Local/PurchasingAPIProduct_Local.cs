/*
 * Empty product type that the local purchasing API returns for every store description.
 */
namespace Store.Internal.Local
{
    public class PurchasingAPIProduct_Local : IProduct
    {
        public PurchasingAPIProduct_Local()
        {
        }
    }
}
