/*
 * Unique purchasable item with a name, a list of currencies and a hook run after deserialization
 * with a catalog.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using System.Collections.Generic;

namespace Drasario.Game
{
    public interface IInGamePurchasable : IUnique
    {
        string Name { get; }
        List<IInGameCurrency> Currencies { get; }

        void OnPostDeserialize(ICatalog catalog);
    }
}
