/*
 * Declares a title screen game mode module that only passes its game mode to the base constructor.
 * Its fields hold a loader for the graphics mode selection menu, a completion source and the title
 * screen module, the same three references CGUModule uses to show a menu and wait for it to close.
 */
using System.Threading.Tasks;
using Drasario.Common;
using Drasario.Core.Game;
using Drasario.Core.UI;
using Drasario.CoreUI;
using Drasario.GCU3.Game.Boot;
using Drasario.GCU3.GameModes.TitleScreen;
using Drasario.GCU3.Save;
using Drasario.GCU3.UI;

namespace Drasario.GCU3.Game.TitleScreen
{    
    public sealed class GraphicsModeSelectionModule : IGameModeModule
    {
        public GraphicsModeSelectionModule(IGameMode gameMode) : base(gameMode)
        {}

        private MenuLoader<GraphicsModeSelectionMenu> _graphicsModeSelectionMenuLoader;
        private TaskCompletionSource<bool> _menuHiddenCompletionSource;
        
        private TitleScreenModule _titleScreenModule;
    }
    
}
