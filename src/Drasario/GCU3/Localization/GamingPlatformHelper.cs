/*
 * Reports the gaming platform, which is always Steam here.
 */
namespace Drasario.GCU3.Localization
{
    public static class GamingPlatformHelper
    {
        public static GamingPlatform GetGamingPlatform()
        {
            return GamingPlatform.Steam;
        }
    }
}
