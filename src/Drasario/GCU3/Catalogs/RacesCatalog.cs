/*
 * Races catalog that also serves the IRacesCatalog interface, answering contains, find and list
 * queries by unique id from its data.
 */
using System.Collections.Generic;

using Drasario.Core.FileSystem;
using Drasario.Racing.Catalogs;

namespace Drasario.GCU3.Catalogs
{
    public class RacesCatalog
    : IBuildableCatalog<
        RacesCatalog,
        RacesCatalogData,
        RaceDescription>, IRacesCatalog
    {
        public bool ContainsRace(Core.UniqueId raceUID)
        {
            return Data.HasDescription(raceUID);
        }

        public IRace FindRace(Core.UniqueId raceUID)
        {
            return Data.GetDescription(raceUID);
        }

        public void GetAllRaces(ref List<IRaceDescription> races)
        {
            // The caller's list is cleared first, so it ends up holding exactly this catalog's
            // races in description order.
            races.Clear();
            foreach (RaceDescription raceDescription in Data.Descriptions)
            {
                races.Add(raceDescription);
            }
        }
    }
}
