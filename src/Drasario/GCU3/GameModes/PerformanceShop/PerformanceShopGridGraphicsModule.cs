/*
 * Spawns the grid graphics prefab named by its parameters asset and relies wholly on the base
 * spawner module, adding no behaviour of its own.
 */
using Drasario.Core.Game;
using UnityEngine;

namespace Drasario.GCU3.GameModes.PerformanceShop
{
    public sealed class PerformanceShopGridGraphicsModule : IGameModePrefabSpawnerModule<Transform>
    {
        public PerformanceShopGridGraphicsModule(IGameMode gameMode, PerformanceShopGridGraphicsModuleParameters parameters, bool preload)
            : base(gameMode, parameters.GridGraphicsAssetRef, preload)
        {
        }
    }
}
