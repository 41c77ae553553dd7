/*
 * Game mode UI module for LeaderboardMenu; it passes the menu asset from its parameters, and the
 * preload flag, to the base module.
 */
using Drasario.Core.Game;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.GameModes.Common
{
    public class LeaderboardMenuModule : IGameModeUIModule<LeaderboardMenu>
    {
        #region Constructors

        public LeaderboardMenuModule(IGameMode gameMode, LeaderboardMenuModuleParameters parameters, bool preload) : base(gameMode, parameters.LeaderboardMenuAsset, preload) { }

        #endregion //Constructors
    }
}
