/*
 * Concrete game mode that adds nothing, using every base behaviour as is.
 */
using Drasario.Common;
using UnityEngine;

namespace Drasario.Core.Game
{
	public class VoidGameMode : IGameMode
	{
	}
}
