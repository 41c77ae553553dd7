/*
 * Race-end UI module that passes its asset reference and preload flag to the generic game mode UI
 * module typed to IRaceEndUI, and adds no behaviour of its own.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;

using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Racing.UI;



namespace Drasario.Racing.Game
{
    public class RaceEndUIModule : IGameModeUIModule<IRaceEndUI>
    {
        public RaceEndUIModule(IGameMode gameMode, AssetReference assetReference, bool preload) : base(gameMode, assetReference, preload)
        {
        }
    }
}
