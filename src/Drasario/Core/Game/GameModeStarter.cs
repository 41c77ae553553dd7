/*
 * Starts a game mode chosen in the inspector. StartGameMode builds a GameModeInfo from the
 * selected mode and the extra scene name, then passes it to
 * GameModeManager.Instance.StartGameMode. When the mode is left at None it starts nothing and only
 * logs a warning.
 */
using UnityEngine;
using Drasario.Common;

namespace Drasario.Core.Game
{
    [UseVisualElements]
    [HelpURL("https://wiki.example/spaces/EN/pages/1032028432/Game+Mode+Starter")]
    public class GameModeStarter : IGameModeStarter
    {
	    [SerializeField, Tooltip("Game Mode that will be launched when the Start is called.")]
	    private ProjectSpecificGameMode _specificGameMode = ProjectSpecificGameMode.None;

	    [SerializeField, Scene(true), Tooltip("This scene will be loaded in addition to the game mode.")]
	    private string _sceneName = "";

	    public override void StartGameMode()
		{
			if (_specificGameMode != ProjectSpecificGameMode.None)
			{
				GameModeInfo gameModeInfo = new GameModeInfo(_specificGameMode, _sceneName);
				GameModeManager.Instance.StartGameMode(gameModeInfo, null);
			}
			else
			{
				Drasario.Common.Logger.LogWarning(GetType().Name, "Cannot start this game mode, as it is setup to 'None'.");
			}
		}
    }
}
