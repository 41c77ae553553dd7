/*
 * Ties the duel race end menu to a game mode, forwarding the mode, asset reference and preload
 * flag unchanged.
 */
using UnityEngine.AddressableAssets;

using Drasario.Core.Game;
using Drasario.GCU3.UI;

namespace Drasario.GCU3
{
   public class DuelRaceEndUIModule : IGameModeUIModule<DuelRaceEndMenu>
   {
      public DuelRaceEndUIModule(IGameMode gameMode, AssetReference assetReference, bool preload)
         : base(gameMode, assetReference, preload)
      {
      }
   }
}
