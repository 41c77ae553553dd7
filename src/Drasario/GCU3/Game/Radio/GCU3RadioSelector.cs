using System.Collections.Generic;
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.GCU3.Catalogs;

namespace Drasario.GCU3.Game.Radio
{
    /// <summary>
    /// Picks the radios a country plays, from the configuration of the radio catalog.
    /// </summary>
    public static class GCU3RadioSelector
    {
        /// <summary>
        /// False when the radio catalog configuration is not loaded or lists no radios for the
        /// country.
        /// </summary>
        public static bool TryRetrieveCountryRadios(UniqueId countryUniqueId, out List<UniqueId> radioIds)
        {
            if (!IConfigurationBuildableCatalog<RadioCatalog, RadioCatalogData, RadioDescription, RadioCatalogConfiguration>.TryRetrieveConfiguration(out RadioCatalogConfiguration configuration))
            {
                radioIds = null;
                return false;
            }

            return configuration.TryRetrieveCountryRadios(countryUniqueId, out radioIds);
        }
    }
}
