/*
 * Onboarding catalog type, binding its data, container and configuration types to the generic
 * catalog base.
 */
using Drasario.Core.FileSystem;

namespace Drasario.Game.OnBoarding
{
    public class OnBoardingCatalog : IConfigurationBuildableCatalog<OnBoardingCatalog, OnBoardingCatalogData, OnBoardingContainer, OnBoardingConfiguration>
    {
    }
}
