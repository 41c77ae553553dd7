// The onboarding catalog's data in Database.db: no container, and the configuration that orders none.
using static Drasario.Player.DatabaseFile;

namespace Drasario.Player
{
    public static class OnBoardingData
    {
        public static Fields Data() => CatalogData(new object[0], Description("Drasario.Game.OnBoarding.OnBoardingConfiguration"));
    }
}
