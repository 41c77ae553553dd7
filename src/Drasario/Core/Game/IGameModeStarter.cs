/*
 * Base for components that kick off a game mode through StartGameMode.
 */
using UnityEngine;

namespace Drasario.Core.Game
{
	public abstract class IGameModeStarter : MonoBehaviour
	{
		public abstract void StartGameMode();
	}
}
