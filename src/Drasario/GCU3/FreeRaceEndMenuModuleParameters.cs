/*
 * Game mode module parameters holding an inspector-set addressable reference to the free race end
 * menu asset.
 */
using Drasario.Core.Game;
using Drasario.GCU3.Game.Save;
using Drasario.Racing.Catalogs;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3
{
    public class FreeRaceEndMenuModuleParameters : IGameModeModuleParameters
    {
        public AssetReference FreeRaceEndMenu => _freeRaceEndMenu;
        [SerializeField] private AssetReference _freeRaceEndMenu;
    }
}
