/*
 * Looks up the component type registered for a game mode in IGameManager's table and returns the
 * first such component found in one scene, or null when the mode is unregistered, its type is
 * null, or nothing matches.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Drasario.Core.Game
{
	public static class GameModeHelpers
	{
		/// <summary>
		/// Root objects are searched in scene order, including inactive children, and the first
		/// match is returned.
		/// </summary>
		public static IGameMode RetrieveGameModeInScene(ProjectSpecificGameMode wantedModeType, Scene scene)
		{
			ProjectSpecificGameModeDetails projectSpecificGameModeDetails = null;
			if (IGameManager.SPECIFIC_GAMEMODES_DETAILS.TryGetValue(wantedModeType, out projectSpecificGameModeDetails))
			{
				System.Type gameModeType = projectSpecificGameModeDetails.GameModeType;
				// Details registered with a null type return null without searching the scene.
				if (gameModeType != null)
				{
					GameObject[] rootGameObjects = scene.GetRootGameObjects();
					int i = 0;
					int rootCount = rootGameObjects.Length;
					while (i < rootCount)
					{
						Component[] componentsInChildren = rootGameObjects[i].GetComponentsInChildren(gameModeType, true);
						if (componentsInChildren.Length != 0)
						{
							// The as cast gives null if the matched component does not implement
							// IGameMode, and the search still ends here.
							return componentsInChildren[0] as IGameMode;
						}
						i++;
					}
				}
			}
			return null;
		}
	}
}
