/*
 * Container of IDescription entries reachable by UniqueId or by index, with a count, a
 * configuration description, and Clear. It also declares hooks around serialization with a
 * catalog, before removal and after addition. It exposes both the catalog type and the description
 * type it belongs with.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core.FileSystem
{
    public interface IDatabaseData
    {
        int DescriptionCount { get; }

        Type GetCatalogType();
        Type GetDescriptionType();
        void OnPreSerialize(ICatalog catalog);   //given by first callback
        void OnPostDeserialize(ICatalog catalog);   //given by first callback

        void OnPreRemove();
        void OnPostAdd();

        void AddDescription(IDescription description);

        bool RemoveDescription(UniqueId uniqueId);

        bool HasDescription(UniqueId uniqueId);

        IDescription GetConfiguration();

        IReadOnlyList<IDescription> GetIDescriptions();

        IDescription GetIDescription(UniqueId uniqueId);

        IDescription GetIDescriptionAt(int index);

        void Clear();
    }
}
