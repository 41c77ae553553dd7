/*
 * Binds the base UI module to TestRaceEndMenu and passes the game mode, asset reference and
 * preload flag straight through.
 */
using Drasario.Core.Game;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Race
{
    public class TestRaceEndUIModule : IGameModeUIModule<TestRaceEndMenu>
    {
        public TestRaceEndUIModule(IGameMode gameMode, UnityEngine.AddressableAssets.AssetReference assetReference, bool preload) : base(gameMode, assetReference, preload)
        {
        }
    }
}
