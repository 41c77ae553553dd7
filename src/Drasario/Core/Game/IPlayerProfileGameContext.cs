/*
 * Abstract game context exposing the player profile and coroutines for the first save, server
 * login and multiplayer login with an auth token. Subclasses implement all of them.
 */
using Drasario.Core.Game.Player;
using Drasario.Core.Network;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Drasario.Core.Game
{
	public abstract class IPlayerProfileGameContext : IGameContext
	{
		public abstract IBasePlayerProfile PlayerProfile { get; }

		public abstract IEnumerator _PerformFirstSaveOperation();

		public abstract IEnumerator _PerformLoginOnServerOperation();

		public abstract IEnumerator _PerformMultiplayerLoginOnServerOperation(string authToken);

		public IPlayerProfileGameContext(IGameManager gameManager) : base(gameManager)
		{
		}
	}
}
