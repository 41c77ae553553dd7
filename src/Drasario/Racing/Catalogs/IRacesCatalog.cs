/*
 * Catalog of races looked up by unique id; GetAllRaces takes the caller's list by ref, so an
 * implementation may also replace that list.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using System.Collections.Generic;

namespace Drasario.Racing.Catalogs
{
    public interface IRacesCatalog : IBaseCatalog
    {
        bool ContainsRace(UniqueId raceUID);
        IRace FindRace(UniqueId raceUID);

        void GetAllRaces(ref List<IRaceDescription> races);
    }
}
