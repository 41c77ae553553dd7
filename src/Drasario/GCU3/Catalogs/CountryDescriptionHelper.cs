/*
 * Looks up a country in the country catalog and hands back its scene as the additional scene for
 * the performance shop.
 */
using Drasario.Core.FileSystem;

namespace Drasario.GCU3.Catalogs
{
    public static class CountryDescriptionHelper
    {
        public static bool TryGetPerformanceShopAdditionalScene(
            in Core.UniqueId countryUniqueId, out string additionalScene)
        {
            CountryDescription countryDescription = DatabaseManager.Instance.GetCatalog<CountryCatalog>().Data.GetDescription(countryUniqueId);
            if (countryDescription == null)
            {
                additionalScene = string.Empty;
                return false;
            }

            additionalScene = countryDescription.Scene;

            // An unknown country returns false with an empty string; a found country with a null
            // or empty scene also returns false.
            return !string.IsNullOrEmpty(additionalScene);
        }
    }
}
