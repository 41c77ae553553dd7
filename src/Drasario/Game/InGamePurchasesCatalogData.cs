/*
 * Data container for the purchases catalog, typed by its group descriptions.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;

namespace Drasario.Game
{
    public class InGamePurchasesCatalogData : IDatabaseData<InGamePurchasablesGroupDescription, InGamePurchasesCatalog>
    {
    }
}
