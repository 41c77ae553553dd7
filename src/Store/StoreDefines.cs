/*
 * Store item kinds and purchase results, both numbered explicitly from 0.
 */
namespace Store
{
    public enum GTSStoreType
    {
        Consumable = 0,
        NonConsumable = 1,
        Subscription = 2,
        InGame = 3
    }

    public enum PurchaseResult
    {
        Success = 0,
        Fail = 1,
        Cancel = 2
    }
}
