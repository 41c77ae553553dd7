/*
 * Game-mode UI module typed to TimeAttackRaceEndMenu, whose constructor passes the game mode,
 * asset reference and preload flag straight to its base.
 */
using Drasario.Core.Game;
using Drasario.GCU3.UI;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.RaceMode
{
    public class TimeAttackRaceEndMenuModule : IGameModeUIModule<TimeAttackRaceEndMenu>
    {
        public TimeAttackRaceEndMenuModule(IGameMode gameMode, AssetReference assetReference, bool preload) : base(gameMode, assetReference, preload)
        {
        }
    }
}
