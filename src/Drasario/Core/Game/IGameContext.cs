/*
 * Base game context holding a replaceable reference to the game manager, plus empty virtual hooks
 * named after Unity lifecycle callbacks. Nothing in this class calls the hooks, so an override
 * only runs when some caller invokes it.
 */
using Drasario.Common;
using Drasario.Core.Game.Player;
using UnityEngine;

namespace Drasario.Core.Game
{
	public class IGameContext
	{
		private IGameManager _gameManager;

		public IGameManager GameManager
		{
			get
			{
				return this._gameManager;
			}
			set
			{
				this._gameManager = value;
			}
		}

		public IGameContext(IGameManager gameManager)
		{
			this._gameManager = gameManager;
		}

		public virtual void Awake()
		{
		}

		public virtual void Reset()
		{
		}

		public virtual void Start()
		{
		}

		public virtual void Update()
		{
		}

		public virtual void OnDebugGUI()
		{
		}

		public virtual void OnApplicationQuit()
		{
		}

		public virtual void OnApplicationFocus(bool focus)
		{
		}

		public virtual void OnApplicationPause(bool paused)
		{
		}
	}
}
