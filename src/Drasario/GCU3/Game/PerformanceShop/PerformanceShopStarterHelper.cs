/*
 * Starts the performance-shop game mode for a country. It builds the mode info from the country's
 * performance-shop scene and the mode data from that country's shop save. Editable save data takes
 * precedence over static save data. Either builder logs an error and returns null when the country
 * has no shop scene or no save entry.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.Common;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game.Save;
using Drasario.GCU3.Save;


namespace Drasario.GCU3.Game.PerformanceShop
{
    public static class PerformanceShopStarterHelper
    {
        public static void StartGameMode(in UniqueId countryUniqueId)
        {
            // Both objects are built before GameModeManager.StartGameMode receives them.
            GameModeInfo info = CreateGameModeInfo(in countryUniqueId);
            IGameModeData data = CreateGameModeData(in countryUniqueId);
            GameModeManager.Instance.StartGameMode(info, data);
        }

        public static GameModeInfo CreateGameModeInfo(in UniqueId countryUniqueId)
        {
            // The scene name comes from the country description. A country without one has no
            // performance shop mode.
            if (!CountryDescriptionHelper.TryGetPerformanceShopAdditionalScene(in countryUniqueId, out string performanceShopSceneName))
            {
                IDrasarioLogger.LogError<GCU3Tags.UI>("No performance shop for the country of id :" + countryUniqueId.ToString());
                return null;
            }

            return new GameModeInfo(GCU3SpecificGameModes.PerformanceShop, performanceShopSceneName);
        }

        public static IGameModeData CreateGameModeData(in UniqueId countryUniqueId)
        {
            GCU3PerformanceShopSaveData performanceShopSaveData;

            // A country present in both save modules uses the editable entry. The static module is
            // consulted only when the editable one lacks the country.
            if (!GCU3SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>().PerformanceShopSaveDataByCountryId.ContainsKey(countryUniqueId))
            {
                if (!GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().PerformanceShopSaveDataByCountryId.ContainsKey(countryUniqueId))
                {
                    IDrasarioLogger.LogError<GCU3Tags.UI>("Unknow Country " + countryUniqueId.ToString());
                    return null;
                }
                else
                {
                    performanceShopSaveData = GCU3SaveStrategy.Instance.GetModule<GCU3StaticPerformanceShopSaveModule>().PerformanceShopSaveDataByCountryId[countryUniqueId];
                }
            }
            else
            {
                performanceShopSaveData = GCU3SaveStrategy.Instance.GetModule<GCU3EditablePerformanceShopSaveModule>().PerformanceShopSaveDataByCountryId[countryUniqueId];
            }

            // The country id is passed along with the save data into the game-mode data.
            return new PerformanceShopGameModeData(performanceShopSaveData, countryUniqueId);
        }
    }
}
