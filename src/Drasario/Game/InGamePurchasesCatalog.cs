/*
 * Catalog of purchasable groups, with lookup of a purchasable by id across all groups.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;

namespace Drasario.Game
{
    public class InGamePurchasesCatalog : IBuildableCatalog<InGamePurchasesCatalog, InGamePurchasesCatalogData, InGamePurchasablesGroupDescription>
    {

        /// <summary>
        /// Static entry point: an invalid id returns false at once. Otherwise the catalog is
        /// fetched from DatabaseManager and the instance lookup does the work; with no catalog it
        /// returns false.
        /// </summary>
        public static bool TryRetrieveInGamePurchasable(in UniqueId purchasableUid, out IInGamePurchasable purchasable)
        {
            purchasable = null;
            if (purchasableUid != UniqueId.Invalid)
            {
                var catalog = DatabaseManager.Instance.GetCatalog<InGamePurchasesCatalog>();
                if (catalog != null)
                {
                    return catalog.RetrieveInGamePurchasable(in purchasableUid, out purchasable);
                }
            }
            return false;
        }
        
        public bool RetrieveInGamePurchasable(in UniqueId purchasableUid, out IInGamePurchasable purchasable)
        {
            purchasable = null;
            if (purchasableUid != UniqueId.Invalid)
            {
                DatabaseManager.Instance.GetCatalog<InGamePurchasesCatalog>();
                if (Data != null)
                {
                    var purchasableGroups = Data.Descriptions;
                    // Groups are searched in stored order and the first group containing the id
                    // wins. With no data or no match, the out value stays null and false is
                    // returned.
                    for (var i = 0; i < purchasableGroups.Count; i++)
                    {
                        var purchasableGroup = purchasableGroups[i];
                        purchasable = purchasableGroup.FindInGamePurchasable(purchasableUid);
                        if (purchasable != null)
                        {
                            return true;
                        }
                    }
                }
            }
            
            return false;
        }
    }
}
