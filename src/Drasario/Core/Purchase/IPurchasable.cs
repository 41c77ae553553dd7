/*
 * Declares what a purchasable item reports: id, name, PurchaseType, ConsumableState, and
 * instant-reward and inventory flags.
 */
namespace Drasario.Core.Purchase
{
    public interface IPurchasable
    {
        string GetItemId();
        string GetName();
        PurchaseType GetPurchasableType();
        bool IsInstantRewards();
        ConsumableState GetConsumableState();
        bool PlaceInInventory();
    }
}
