/*
 * UI module for CountdownRaceEndMenu that passes the game mode, addressable asset reference and
 * preload flag unchanged to its base.
 */
using Drasario.Core.Game;
using Drasario.Core.UI;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.UI
{
    public class CountdownRaceEndMenuModule : IGameModeUIModule<CountdownRaceEndMenu>
    {
        public CountdownRaceEndMenuModule(
            IGameMode gameMode,
            AssetReference assetReference,
            bool preload
        )
            : base(gameMode, assetReference, preload) { }
    }
}
