using System.Collections;
using System.Threading.Tasks;

namespace Drasario.CoreUI.LoadingScreen
{
    /// <summary>
    /// A loading screen shown by the loading screen managers: initialized with the data of the
    /// game mode being loaded, then shown and hidden as coroutines.
    /// </summary>
    public interface ILoadingScreen
    {
        Task Init(Core.Game.IGameModeData gameModeData);

        IEnumerator ShowAsync();

        IEnumerator HideAsync();
    }
}
