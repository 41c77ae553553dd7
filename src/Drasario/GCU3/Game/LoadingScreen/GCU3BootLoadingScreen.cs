/*
 * Implements the loading screen contract as a no-op: Init finishes at once with a completed task,
 * and ShowAsync and HideAsync each end on their first step, so nothing is faded or drawn.
 */
using System.Collections;
using System.Threading.Tasks;
using Drasario.CoreUI.LoadingScreen;
using Drasario.Core.Game;
using Drasario.GCU3.GameModes;
using UnityEngine;

namespace Drasario.GCU3.Game.LoadingScreen
{
    /// <summary>
    /// Start up loading screen, it shows and hides instantly.
    /// </summary>
    public sealed class GCU3BootLoadingScreen : MonoBehaviour, ILoadingScreen
    {
        Task ILoadingScreen.Init(IGameModeData gameModeData)
        {
            return Task.CompletedTask;
        }

        IEnumerator ILoadingScreen.ShowAsync()
        {
            yield break;
        }

        IEnumerator ILoadingScreen.HideAsync()
        {
            yield break;
        }
    }
}
