/*
 * Tells whether the current game mode counts as career play: the performance shop and car dealer
 * modes do, and so does a race whose GCU3RaceModeData uses a CareerPostRaceHandler.
 */
namespace Drasario.GCU3.GameModes
{
  using Drasario.Core;
  using Drasario.Core.Game;
  using Drasario.GCU3.Game;
  using Drasario.GCU3.Game.PerformanceShop;
  using Drasario.GCU3.Racing;

  public static class GCU3GameModeHelper
  {
    /// <summary>
    /// Is current game mode a career game mode
    /// </summary>
    public static bool IsInCareerMode()
    {
      IGameMode currentGameMode = BaseSceneSingleton<GameModeManager, SingletonNotAutoCreatable>.Instance.CurrentGameMode;
      if (currentGameMode is PerformanceShopGameMode)
      {
        return true;
      }

      if (currentGameMode is CarDealerGameMode gcu3CarDealerGameMode)
      {
        return true;
      }

      // Data of any other type gives null here, and the method then returns false.
      GCU3RaceModeData gcu3RaceModeData = currentGameMode.Data as GCU3RaceModeData;
      if (gcu3RaceModeData != null &&  gcu3RaceModeData.PostRaceHandler is CareerPostRaceHandler)
      {
        return true;
      }

      return false;
    }
  }
}
