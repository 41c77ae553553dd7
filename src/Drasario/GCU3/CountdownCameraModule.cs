/*
 * Specializes the game-mode prefab spawner module for RaceCountdownCamera; the constructor passes
 * the game mode, asset reference and preload flag to the base and does nothing else.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Race;
using Drasario.GCU3.RaceMode;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3
{
    public sealed class CountdownCameraModule : IGameModePrefabSpawnerModule<RaceCountdownCamera>
    {
        public CountdownCameraModule(IGameMode gameMode, AssetReference assetRef, bool preload) : base(gameMode, assetRef, preload)
        {
        }
    }
}
