/*
 * Raises a UnityEvent when the referenced game mode enters one chosen state, which is Active by
 * default. It subscribes to GameModeStateChanged while enabled and unsubscribes when disabled, so
 * a disabled trigger ignores state changes.
 */
using Drasario.Common;
using System;
using UnityEngine;
using UnityEngine.Events;

namespace Drasario.Core.Game
{
	public sealed class GameModeEventTrigger : MonoBehaviour
	{
		[SerializeField]
		[Tooltip("Game mode this refers to")]
		private IGameMode _gameMode;

		[SerializeField]
		[Tooltip("State on which the event hasto be triggered")]
		private IGameMode.State _state = IGameMode.State.Active;

		[SerializeField]
		[Tooltip("Plug anything you want to this event")]
		private UnityEvent _event = new UnityEvent();

		private void OnEnable()
		{
			if (this._gameMode != null)
			{
				this._gameMode.GameModeStateChanged += this.OnGameModeStateChanged;
			}
		}

		private void OnDisable()
		{
			if (this._gameMode != null)
			{
				this._gameMode.GameModeStateChanged -= this.OnGameModeStateChanged;
			}
		}

		private void OnGameModeStateChanged(IGameMode.State state)
		{
			if (state == this._state)
			{
				try
				{
					UnityEvent stateEvent = this._event;
					if (stateEvent != null)
					{
						stateEvent.Invoke();
					}
				}
				catch (Exception)
				{
					// Exceptions from listeners are logged with this component as context and not
					// rethrown, so they never reach whatever raised the state change.
					IDrasarioLogger.LogError<CoreTags.GameMode>(string.Format("GameMode {0} changed state to {1}, and an exception occured in what is plugged to this event! Check what is happening.", this._gameMode, state), this);
				}
			}
		}
	}
}
