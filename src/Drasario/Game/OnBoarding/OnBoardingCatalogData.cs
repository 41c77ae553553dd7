/*
 * Catalog data type tying the onboarding container, configuration and catalog to the generic
 * database base.
 */
using Drasario.Core.FileSystem;

namespace Drasario.Game.OnBoarding
{
    public class OnBoardingCatalogData : IConfigurationDatabaseData<OnBoardingContainer, OnBoardingConfiguration, OnBoardingCatalog>
    {
    }
}
