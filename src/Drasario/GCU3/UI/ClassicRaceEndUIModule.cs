/*
 * UI module for ClassicRaceEndMenu that passes the game mode, addressable asset reference and
 * preload flag unchanged to its base.
 */
using Drasario.Core.Game;
using Drasario.Core.UI;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.UI
{
    public class ClassicRaceEndUIModule : IGameModeUIModule<ClassicRaceEndMenu>
    {
        public ClassicRaceEndUIModule(
            IGameMode gameMode,
            AssetReference assetReference,
            bool preload
        )
            : base(gameMode, assetReference, preload) { }
    }
}
