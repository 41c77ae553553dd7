/*
 * Starts the car-dealer game mode for one dealer. The dealer's scene name is looked up in the car
 * dealer catalog and paired with the CarDealer mode id in a GameModeInfo. Per-dealer mode data is
 * built from the same id, and both objects are handed to the game mode manager. The two Create
 * methods are public and can also be called on their own.
 */
using Drasario.Core;
using Drasario.Core.FileSystem;
using Drasario.Core.Game;
using Drasario.GCU3.Catalogs;
using Drasario.GCU3.Game;

namespace Drasario.GCU3.GameModes.CarDealer
{
    public static class CarDealerStarterHelper
    {
        public static void StartGameMode(in UniqueId carDealerUID)
        {
            GameModeInfo gameModeInfo = CreateGameModeInfo(in carDealerUID);
            IGameModeData gameModeData = CreateGameModeData(in carDealerUID);

            GameModeManager.Instance.StartGameMode(gameModeInfo, gameModeData);
        }

        public static GameModeInfo CreateGameModeInfo(in UniqueId carDealerUID)
        {
            string sceneName = DatabaseManager.Instance.GetCatalog<CarDealerCatalog>().GetDescription(carDealerUID).SceneName;

            return new GameModeInfo(GCU3SpecificGameModes.CarDealer, sceneName);
        }

        public static IGameModeData CreateGameModeData(in UniqueId carDealerUID)
        {
            return new CarDealerGameModeData(carDealerUID);
        }
    }
}
