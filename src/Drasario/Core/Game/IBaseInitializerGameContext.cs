/*
 * Obsolete abstract game context whose only addition is a connection event carrying a player
 * profile and a flag.
 */
using Drasario.Core.Game.Player;
using System;
using UnityEngine;

namespace Drasario.Core.Game
{
	[Obsolete]
	public abstract class IBaseInitializerGameContext : IGameContext
	{
		public abstract event Action<IBasePlayerProfile, bool> ConnectionHandler;

		public IBaseInitializerGameContext(IGameManager gameManager) : base(gameManager)
		{
		}
	}
}
