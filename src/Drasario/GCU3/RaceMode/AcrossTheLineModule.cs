/*
 * Wraps the across-the-line menu asset as a game-mode UI module and keeps the parameters it was
 * built from, which GCU3AcrossTheLineState reads through AcrossTheLineParameters before
 * initializing the menu.
 */
using Drasario.Core.Game;
using Drasario.GCU3.UI;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace Drasario.GCU3.RaceMode
{
    public sealed class AcrossTheLineModule
        : IGameModeUIModule<Drasario.GCU3.UI.AcrossTheLineMenu>
    {
        private AcrossTheLineParameters _parameters = null;
        public AcrossTheLineParameters AcrossTheLineParameters => _parameters;

        public AcrossTheLineModule(IGameMode gameMode, AcrossTheLineParameters parameters, bool preload) 
            : base(gameMode, parameters.AcrossTheLineMenu, preload)
        {
            _parameters = parameters;
        }

        public override void Delete()
        {
            _parameters = null;
            base.Delete();
        }
    }
}
